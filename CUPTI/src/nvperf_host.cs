/*
 * Exposes the native nvperf_host library to managed code as static methods. Each method forwards
 * one call into that library, and most return its NVPA_Status unchanged. The nested __Internal
 * struct declares the raw Cdecl entry points. The public methods turn wrapper objects into native
 * pointers by reading their __Instance value, sending IntPtr.Zero for a null wrapper, and pin ref
 * arguments so native code can write results into the caller's variables. Most operations come in
 * two shapes: an NVPA_ method with separate arguments and an NVPW_ method taking one params block.
 * Create methods return a fresh wrapper through a ref parameter, and the class keeps no state of
 * its own.
 */
using System;
using System.Runtime.InteropServices;

namespace CUPTI
{
    /// <summary>
    /// Declared unsafe because many methods take or pin raw pointers (byte*, sbyte**, sbyte***,
    /// ulong*, double*) and pass them straight to native code. Nothing in this class allocates,
    /// copies or frees the memory behind those pointers, so keeping it valid for the length of each
    /// call is left to the caller.
    /// </summary>
    public unsafe class nvperf_host
    {
        /// <summary>
        /// Holds the raw platform-invoke declarations. They are internal, so code outside this
        /// assembly reaches them only through the public methods below, which do the
        /// null-to-IntPtr.Zero conversion and the pinning. Each declaration names its native symbol
        /// through EntryPoint, so the managed name can drop the symbol's underscores and still
        /// bind. For example, NVPA_CounterDataCalculateCounterDataImageCopySize binds
        /// NVPA_CounterData_CalculateCounterDataImageCopySize.
        /// </summary>
        public struct __Internal
        {
            /// <summary>
            /// Looks up a native function by name. The managed string is marshaled as a
            /// null-terminated UTF-8 buffer that lives only for the call, and the raw address comes
            /// back as IntPtr for the public method to turn into a delegate. Every declaration in
            /// this struct loads nvperf_host with the Cdecl convention.
            /// SuppressUnmanagedCodeSecurity skips the runtime's unmanaged-code permission check on
            /// each call.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_GetProcAddress")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::System.IntPtr NVPA_GetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string pFunctionName);

            /// <summary>
            /// Takes a single pointer to a params block, the shape every NVPW_ declaration in this
            /// struct shares. All other inputs and outputs travel inside the block the caller
            /// prepared, so the returned NVPA_Status is the only direct result.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_SetLibraryLoadPaths")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_SetLibraryLoadPaths(global::System.IntPtr pParams);

            /// <summary>
            /// Binds a separate symbol from the one above; its public method takes the distinct
            /// NVPW_SetLibraryLoadPathsW_Params type. The two bindings share nothing on the managed
            /// side.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_SetLibraryLoadPathsW")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_SetLibraryLoadPathsW(global::System.IntPtr pParams);

            /// <summary>
            /// The only declaration in this struct with no parameters; its whole result is the
            /// returned status.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_InitializeHost")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_InitializeHost();

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_InitializeHost")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_InitializeHost(global::System.IntPtr pParams);

            /// <summary>
            /// Counter data images are handled here as raw byte pointers. The computed size comes
            /// back through a ulong pointer, which the public method obtains by pinning a ref
            /// parameter.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterData_CalculateCounterDataImageCopySize")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataCalculateCounterDataImageCopySize(global::System.IntPtr pCounterDataImageCopyOptions, byte* pCounterDataSrc, ulong* pCopyDataImageCounterSize);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterData_CalculateCounterDataImageCopySize")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCalculateCounterDataImageCopySize(global::System.IntPtr pParams);

            /// <summary>
            /// Source and destination images are both plain byte pointers. The destination buffer
            /// belongs to the caller, and this layer forwards both addresses unchanged.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterData_InitializeCounterDataImageCopy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataInitializeCounterDataImageCopy(global::System.IntPtr pCounterDataImageCopyOptions, byte* pCounterDataSrc, byte* pCounterDataDst);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterData_InitializeCounterDataImageCopy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataInitializeCounterDataImageCopy(global::System.IntPtr pParams);

            /// <summary>
            /// Create-style declarations take the handle's address as an IntPtr, that is, a pointer
            /// to a pointer. Native code can therefore store the new handle into a local variable
            /// of the public method.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataCombiner_Create")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataCombinerCreate(global::System.IntPtr pCounterDataCombinerOptions, global::System.IntPtr ppCounterDataCombiner);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataCombiner_Create")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCombinerCreate(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataCombiner_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataCombinerDestroy(global::System.IntPtr pCounterDataCombiner);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataCombiner_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCombinerDestroy(global::System.IntPtr pParams);

            /// <summary>
            /// Range creation receives numDescriptions C-string pointers through sbyte** and has a
            /// ulong pointer, pRangeIndexDst, for the index of the range it makes.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataCombiner_CreateRange")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataCombinerCreateRange(global::System.IntPtr pCounterDataCombiner, ulong numDescriptions, sbyte** ppDescriptions, ulong* pRangeIndexDst);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataCombiner_CreateRange")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCombinerCreateRange(global::System.IntPtr pParams);

            /// <summary>
            /// Names a destination range in the combiner and a source range in a separate counter
            /// data image, each with its own uint multiplier. All six values pass straight through.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataCombiner_AccumulateIntoRange")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataCombinerAccumulateIntoRange(global::System.IntPtr pCounterDataCombiner, ulong rangeIndexDst, uint dstMultiplier, byte* pCounterDataSrc, ulong rangeIndexSrc, uint srcMultiplier);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataCombiner_AccumulateIntoRange")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCombinerAccumulateIntoRange(global::System.IntPtr pParams);

            /// <summary>
            /// Summing and weighted summing into a range are bound here only in the params-block
            /// form, so their inputs are set up in the block rather than as arguments.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataCombiner_SumIntoRange")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCombinerSumIntoRange(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataCombiner_WeightedSumIntoRange")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataCombinerWeightedSumIntoRange(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_GetSupportedChipNames")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_GetSupportedChipNames(global::System.IntPtr pSupportedChipNames);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_GetSupportedChipNames")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_GetSupportedChipNames(global::System.IntPtr pParams);

            /// <summary>
            /// The separate-argument creator takes options and the address of a handle variable.
            /// The params-block creator binds a different symbol,
            /// NVPW_CUDA_RawMetricsConfig_Create, which is declared privately after this struct.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_Create")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigCreate(global::System.IntPtr pMetricsConfigOptions, global::System.IntPtr ppRawMetricsConfig);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigDestroy(global::System.IntPtr pRawMetricsConfig);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigDestroy(global::System.IntPtr pParams);

            /// <summary>
            /// Pass groups are bracketed by a Begin call, which takes the config and an options
            /// block, and an End call (below), which takes only the config handle.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_BeginPassGroup")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigBeginPassGroup(global::System.IntPtr pRawMetricsConfig, global::System.IntPtr pRawMetricsPassGroupOptions);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_BeginPassGroup")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigBeginPassGroup(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_EndPassGroup")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigEndPassGroup(global::System.IntPtr pRawMetricsConfig);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_EndPassGroup")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigEndPassGroup(global::System.IntPtr pParams);

            /// <summary>
            /// Metric information is read per config. The count query returns a ulong through
            /// pNumMetrics, and the property query takes a metric index and a caller-supplied
            /// NVPA_RawMetricProperties block.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_GetNumMetrics")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigGetNumMetrics(global::System.IntPtr pRawMetricsConfig, ulong* pNumMetrics);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_GetNumMetrics")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigGetNumMetrics(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_GetMetricProperties")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigGetMetricProperties(global::System.IntPtr pRawMetricsConfig, ulong metricIndex, global::System.IntPtr pRawMetricProperties);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_GetMetricProperties")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigGetMetricProperties(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_AddMetrics")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigAddMetrics(global::System.IntPtr pRawMetricsConfig, global::System.IntPtr pRawMetricRequests, ulong numMetricRequests);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_AddMetrics")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigAddMetrics(global::System.IntPtr pParams);

            /// <summary>
            /// Takes the same request pointer and count as AddMetrics, plus a byte pointer named
            /// pIsPossible for its answer.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_IsAddMetricsPossible")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigIsAddMetricsPossible(global::System.IntPtr pRawMetricsConfig, global::System.IntPtr pRawMetricRequests, ulong numMetricRequests, byte* pIsPossible);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_IsAddMetricsPossible")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigIsAddMetricsPossible(global::System.IntPtr pParams);

            /// <summary>
            /// Generating the config image is a separate call from reading it. GenerateConfigImage
            /// takes only the handle, while GetConfigImage below takes a buffer size, a buffer and
            /// a pointer for a size result.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_GenerateConfigImage")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigGenerateConfigImage(global::System.IntPtr pRawMetricsConfig);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_GenerateConfigImage")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigGenerateConfigImage(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_GetConfigImage")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigGetConfigImage(global::System.IntPtr pRawMetricsConfig, ulong bufferSize, byte* pBuffer, ulong* pBufferSize);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_GetConfigImage")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigGetConfigImage(global::System.IntPtr pParams);

            /// <summary>
            /// Pass counts come back as two ulongs: one for pipelined passes and one for isolated
            /// passes.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_RawMetricsConfig_GetNumPasses")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_RawMetricsConfigGetNumPasses(global::System.IntPtr pRawMetricsConfig, ulong* pNumPipelinedPasses, ulong* pNumIsolatedPasses);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_RawMetricsConfig_GetNumPasses")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_RawMetricsConfigGetNumPasses(global::System.IntPtr pParams);

            /// <summary>
            /// Counter data builders follow the same create, destroy and add-metrics pattern as raw
            /// metrics configs. Their prefix query below has the same buffer-size, buffer and
            /// size-pointer shape as GetConfigImage.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataBuilder_Create")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataBuilderCreate(global::System.IntPtr pOptions, global::System.IntPtr ppCounterDataBuilder);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataBuilder_Create")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataBuilderCreate(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataBuilder_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataBuilderDestroy(global::System.IntPtr pCounterDataBuilder);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataBuilder_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataBuilderDestroy(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataBuilder_AddMetrics")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataBuilderAddMetrics(global::System.IntPtr pCounterDataBuilder, global::System.IntPtr pRawMetricRequests, ulong numMetricRequests);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataBuilder_AddMetrics")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataBuilderAddMetrics(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_CounterDataBuilder_GetCounterDataPrefix")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_CounterDataBuilderGetCounterDataPrefix(global::System.IntPtr pCounterDataBuilder, ulong bufferSize, byte* pBuffer, ulong* pBufferSize);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_CounterDataBuilder_GetCounterDataPrefix")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_CounterDataBuilderGetCounterDataPrefix(global::System.IntPtr pParams);

            /// <summary>
            /// Context creation is bound here only in separate-argument form. It takes an options
            /// pointer and the address of the handle variable.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_Create")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextCreate(global::System.IntPtr pMetricsContextOptions, global::System.IntPtr ppMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextDestroy(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_Destroy")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextDestroy(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_RunScript")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextRunScript(global::System.IntPtr pMetricsContext, global::System.IntPtr pOptions);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_RunScript")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextRunScript(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_ExecScript_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextExecScriptBegin(global::System.IntPtr pMetricsContext, global::System.IntPtr pOptions);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_ExecScript_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextExecScriptBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_ExecScript_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextExecScriptEnd(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_ExecScript_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextExecScriptEnd(global::System.IntPtr pParams);

            /// <summary>
            /// Each name-list _Begin declaration returns a count through a ulong pointer and the
            /// list through sbyte***, the address of the caller's sbyte** variable. The matching
            /// _End declaration takes only the context.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetCounterNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetCounterNamesBegin(global::System.IntPtr pMetricsContext, ulong* pNumCounters, sbyte*** pppCounterNames);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetCounterNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetCounterNamesBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetCounterNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetCounterNamesEnd(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetCounterNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetCounterNamesEnd(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetThroughputNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetThroughputNamesBegin(global::System.IntPtr pMetricsContext, ulong* pNumThroughputs, sbyte*** pppThroughputName);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetThroughputNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetThroughputNamesBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetThroughputNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetThroughputNamesEnd(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetThroughputNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetThroughputNamesEnd(global::System.IntPtr pParams);

            /// <summary>
            /// Ratio names are bound only in the params-block form, as a Begin/End pair that each
            /// take one block.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetRatioNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetRatioNamesBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetRatioNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetRatioNamesEnd(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetMetricNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetMetricNamesBegin(global::System.IntPtr pMetricsContext, global::System.IntPtr pOptions);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricNamesBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetMetricNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetMetricNamesEnd(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricNamesEnd(global::System.IntPtr pParams);

            /// <summary>
            /// The throughput name is marshaled as UTF-8 just for the call. There are two sbyte***
            /// out locations: one for counter names and one for sub-throughput names.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetThroughputBreakdown_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetThroughputBreakdownBegin(global::System.IntPtr pMetricsContext, [MarshalAs(UnmanagedType.LPUTF8Str)] string pThroughputName, sbyte*** pppCounterNames, sbyte*** pppSubThroughputNames);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetThroughputBreakdown_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetThroughputBreakdownBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetThroughputBreakdown_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetThroughputBreakdownEnd(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetThroughputBreakdown_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetThroughputBreakdownEnd(global::System.IntPtr pParams);

            /// <summary>
            /// Names a metric by UTF-8 string and passes a caller-supplied NVPA_MetricProperties
            /// block to be filled for it.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetMetricProperties_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetMetricPropertiesBegin(global::System.IntPtr pMetricsContext, [MarshalAs(UnmanagedType.LPUTF8Str)] string pMetricName, global::System.IntPtr pMetricProperties);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricProperties_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricPropertiesBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_GetMetricProperties_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextGetMetricPropertiesEnd(global::System.IntPtr pMetricsContext);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricProperties_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricPropertiesEnd(global::System.IntPtr pParams);

            /// <summary>
            /// The isolated flag is declared as a raw byte rather than a managed bool, so the exact
            /// value the caller picks is what native code sees.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_SetCounterData")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextSetCounterData(global::System.IntPtr pMetricsContext, byte* pCounterDataImage, ulong rangeIndex, byte isolated);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_SetCounterData")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextSetCounterData(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_SetUserData")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextSetUserData(global::System.IntPtr pMetricsContext, global::System.IntPtr pMetricUserData);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_SetUserData")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextSetUserData(global::System.IntPtr pParams);

            /// <summary>
            /// Takes two parallel inputs: numMetrics name pointers in ppMetricNames, and a double
            /// pointer for the values.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPA_MetricsContext_EvaluateToGpuValues")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPA_MetricsContextEvaluateToGpuValues(global::System.IntPtr pMetricsContext, ulong numMetrics, sbyte** ppMetricNames, double* pMetricValues);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_EvaluateToGpuValues")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextEvaluateToGpuValues(global::System.IntPtr pParams);

            /// <summary>
            /// Suffix and base-name queries are bound only as params-block Begin/End pairs.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricSuffix_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricSuffixBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricSuffix_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricSuffixEnd(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricBaseNames_Begin")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricBaseNamesBegin(global::System.IntPtr pParams);

            [System.Runtime.InteropServices.DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                           EntryPoint="NVPW_MetricsContext_GetMetricBaseNames_End")]
            [System.Security.SuppressUnmanagedCodeSecurity]
            internal static extern global::CUPTI.NVPA_Status NVPW_MetricsContextGetMetricBaseNamesEnd(global::System.IntPtr pParams);
        }

        public static NVPA_GenericFn NVPA_GetProcAddress(string pFunctionName)
        {
            // The raw address comes back as an IntPtr, with the name marshaled to UTF-8 by the
            // declaration.
            var __ret = __Internal.NVPA_GetProcAddress(pFunctionName);
            // A zero address becomes null instead of a delegate, because
            // GetDelegateForFunctionPointer throws on IntPtr.Zero, so callers test the result for
            // null. Any other address is wrapped as NVPA_GenericFn. Calls through that delegate
            // use NVPA_GenericFn's signature, whatever the looked-up function actually declares.
            return __ret == IntPtr.Zero ? null : (NVPA_GenericFn) Marshal.GetDelegateForFunctionPointer(__ret, typeof(NVPA_GenericFn));
        }

        public static NVPA_Status NVPW_SetLibraryLoadPaths(global::CUPTI.NVPW_SetLibraryLoadPathsParams pParams)
        {
            // A null params object is sent as IntPtr.Zero instead of raising a
            // NullReferenceException, so the native library decides how to report a missing block.
            // Otherwise the block's native address from __Instance is sent. ReferenceEquals keeps
            // any overloaded == on the wrapper type out of the test. Every method below that takes
            // a wrapper object starts with this same conversion.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_SetLibraryLoadPaths(__arg0);
            // The status is returned as the native side produced it. No method in this class
            // throws on a failing status, so each caller has to check it.
            return __ret;
        }

        public static NVPA_Status NVPW_SetLibraryLoadPathsW(global::CUPTI.NVPW_SetLibraryLoadPathsW_Params pParams)
        {
            // Same conversion as above. Because the parameter is the distinct
            // NVPW_SetLibraryLoadPathsW_Params type, passing the other load-paths block here fails
            // to compile.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_SetLibraryLoadPathsW(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_InitializeHost()
        {
            // Nothing to convert: the call has no arguments, and its status is the whole result.
            var __ret = __Internal.NVPA_InitializeHost();
            return __ret;
        }

        public static NVPA_Status NVPW_InitializeHost(global::CUPTI.NVPW_InitializeHostParams pParams)
        {
            // Initialization in params-block form; any settings travel inside the block behind
            // __Instance.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_InitializeHost(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataCalculateCounterDataImageCopySize(global::CUPTI.NVPA_CounterDataImageCopyOptions pCounterDataImageCopyOptions, byte* pCounterDataSrc, ref ulong pCopyDataImageCounterSize)
        {
            // The options wrapper is converted, while pCounterDataSrc is already a raw pointer and
            // goes on unchanged.
            var __arg0 = ReferenceEquals(pCounterDataImageCopyOptions, null) ? global::System.IntPtr.Zero : pCounterDataImageCopyOptions.__Instance;
            // fixed pins the caller's ulong so the garbage collector cannot move it while native
            // code holds its address. The pin is released when the block exits, which includes the
            // return inside it.
            fixed (ulong* __pCopyDataImageCounterSize1 = &pCopyDataImageCounterSize)
            {
                // The size is written into the caller's variable through the pinned address. The
                // caller has to keep the source image memory valid, and pinned if it is managed,
                // for the call.
                var __ret = __Internal.NVPA_CounterDataCalculateCounterDataImageCopySize(__arg0, pCounterDataSrc, __pCopyDataImageCounterSize1);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_CounterDataCalculateCounterDataImageCopySize(global::CUPTI.NVPW_CounterDataCalculateCounterDataImageCopySizeParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCalculateCounterDataImageCopySize(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataInitializeCounterDataImageCopy(global::CUPTI.NVPA_CounterDataImageCopyOptions pCounterDataImageCopyOptions, byte* pCounterDataSrc, byte* pCounterDataDst)
        {
            // Only the options wrapper needs converting; both image pointers come from the caller.
            var __arg0 = ReferenceEquals(pCounterDataImageCopyOptions, null) ? global::System.IntPtr.Zero : pCounterDataImageCopyOptions.__Instance;
            // The destination image is written in place through pCounterDataDst, so its buffer
            // must be allocated before this call.
            var __ret = __Internal.NVPA_CounterDataInitializeCounterDataImageCopy(__arg0, pCounterDataSrc, pCounterDataDst);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataInitializeCounterDataImageCopy(global::CUPTI.NVPW_CounterDataInitializeCounterDataImageCopyParams pParams)
        {
            // Params-block form of the copy initialization; source, destination and options all
            // travel inside the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataInitializeCounterDataImageCopy(__arg0);
            return __ret;
        }

        /// <summary>
        /// The combiner wrapper is taken by ref so the wrapper of the created handle can be stored
        /// into the caller's variable.
        /// </summary>
        public static NVPA_Status NVPA_CounterDataCombinerCreate(global::CUPTI.NVPA_CounterDataCombinerOptions pCounterDataCombinerOptions, ref global::CUPTI.NVPA_CounterDataCombiner ppCounterDataCombiner)
        {
            // Null options become IntPtr.Zero as in the other methods.
            var __arg0 = ReferenceEquals(pCounterDataCombinerOptions, null) ? global::System.IntPtr.Zero : pCounterDataCombinerOptions.__Instance;
            // If the caller's variable already holds a wrapper, that wrapper's handle seeds
            // __arg1; otherwise __arg1 starts at zero. Either way, native code gets the address of
            // this local, not the caller's wrapper.
            var __arg1 = ReferenceEquals(ppCounterDataCombiner, null) ? global::System.IntPtr.Zero : ppCounterDataCombiner.__Instance;
            // Takes the address of a stack local. No pinning is needed because locals do not move,
            // and the native call can store the created handle into __arg1 through it.
            var ____pppCounterDataCombiner0 = new IntPtr(&__arg1);
            var __ret = __Internal.NVPA_CounterDataCombinerCreate(__arg0, ____pppCounterDataCombiner0);
            // The caller's variable is replaced by a wrapper built from __arg1 whatever status
            // comes back. After a failure it holds whatever __arg1 then contains, such as the seed
            // value. No Destroy call is made on a handle the variable held before.
            ppCounterDataCombiner = global::CUPTI.NVPA_CounterDataCombiner.__CreateInstance(__arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataCombinerCreate(global::CUPTI.NVPW_CounterDataCombinerCreateParams pParams)
        {
            // In params-block form no managed handle object is built; anything the call produces
            // stays inside the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCombinerCreate(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataCombinerDestroy(global::CUPTI.NVPA_CounterDataCombiner pCounterDataCombiner)
        {
            // Only the handle is forwarded. The wrapper object itself is not cleared or disposed
            // here and keeps the same __Instance value after the call.
            var __arg0 = ReferenceEquals(pCounterDataCombiner, null) ? global::System.IntPtr.Zero : pCounterDataCombiner.__Instance;
            var __ret = __Internal.NVPA_CounterDataCombinerDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataCombinerDestroy(global::CUPTI.NVPW_CounterDataCombinerDestroyParams pParams)
        {
            // Params-block destroy; the combiner to release is identified inside the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCombinerDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataCombinerCreateRange(global::CUPTI.NVPA_CounterDataCombiner pCounterDataCombiner, ulong numDescriptions, sbyte** ppDescriptions, ref ulong pRangeIndexDst)
        {
            // Only the combiner wrapper is converted. ppDescriptions is forwarded as given, so the
            // description strings and the pointer array stay owned by the caller and must remain
            // valid for the call.
            var __arg0 = ReferenceEquals(pCounterDataCombiner, null) ? global::System.IntPtr.Zero : pCounterDataCombiner.__Instance;
            // Pins pRangeIndexDst so the native side can store the new range's index directly in
            // the caller's variable.
            fixed (ulong* __pRangeIndexDst2 = &pRangeIndexDst)
            {
                var __ret = __Internal.NVPA_CounterDataCombinerCreateRange(__arg0, numDescriptions, ppDescriptions, __pRangeIndexDst2);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_CounterDataCombinerCreateRange(global::CUPTI.NVPW_CounterDataCombinerCreateRangeParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCombinerCreateRange(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataCombinerAccumulateIntoRange(global::CUPTI.NVPA_CounterDataCombiner pCounterDataCombiner, ulong rangeIndexDst, uint dstMultiplier, byte* pCounterDataSrc, ulong rangeIndexSrc, uint srcMultiplier)
        {
            // All scalar arguments pass unchanged, with no range checks on the indexes here.
            // pCounterDataSrc is the caller's raw image pointer, and only the combiner wrapper is
            // converted.
            var __arg0 = ReferenceEquals(pCounterDataCombiner, null) ? global::System.IntPtr.Zero : pCounterDataCombiner.__Instance;
            var __ret = __Internal.NVPA_CounterDataCombinerAccumulateIntoRange(__arg0, rangeIndexDst, dstMultiplier, pCounterDataSrc, rangeIndexSrc, srcMultiplier);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataCombinerAccumulateIntoRange(global::CUPTI.NVPW_CounterDataCombinerAccumulateIntoRangeParams pParams)
        {
            // Params-block form of accumulation; the ranges, multipliers and source image are read
            // from the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCombinerAccumulateIntoRange(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataCombinerSumIntoRange(global::CUPTI.NVPW_CounterDataCombinerSumIntoRangeParams pParams)
        {
            // Sum into range exists only in this params-block form, so the destination and source
            // details are set up in the block before the call.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCombinerSumIntoRange(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataCombinerWeightedSumIntoRange(global::CUPTI.NVPW_CounterDataCombinerWeightedSumIntoRangeParams pParams)
        {
            // Weighted sum is likewise block-only; any weights travel in the params block rather
            // than as arguments.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataCombinerWeightedSumIntoRange(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_GetSupportedChipNames(global::CUPTI.NVPA_SupportedChipNames pSupportedChipNames)
        {
            // The caller supplies the NVPA_SupportedChipNames block, and its native address is the
            // only argument, so any output lands in that block rather than in a return value.
            var __arg0 = ReferenceEquals(pSupportedChipNames, null) ? global::System.IntPtr.Zero : pSupportedChipNames.__Instance;
            var __ret = __Internal.NVPA_GetSupportedChipNames(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_GetSupportedChipNames(global::CUPTI.NVPW_GetSupportedChipNamesParams pParams)
        {
            // Params-block form of the chip-name query; the result is read from the block after a
            // successful status.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_GetSupportedChipNames(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigCreate(global::CUPTI.NVPA_RawMetricsConfigOptions pMetricsConfigOptions, ref global::CUPTI.NVPA_RawMetricsConfig ppRawMetricsConfig)
        {
            // Null options become IntPtr.Zero; the options are converted before the handle seed.
            var __arg0 = ReferenceEquals(pMetricsConfigOptions, null) ? global::System.IntPtr.Zero : pMetricsConfigOptions.__Instance;
            // Seeds __arg1 from the caller's current wrapper, or zero when there is none, the same
            // way the combiner creator does.
            var __arg1 = ReferenceEquals(ppRawMetricsConfig, null) ? global::System.IntPtr.Zero : ppRawMetricsConfig.__Instance;
            // Address of the stack local, handed to native code so the new config handle can be
            // stored into __arg1.
            var ____pppRawMetricsConfig0 = new IntPtr(&__arg1);
            var __ret = __Internal.NVPA_RawMetricsConfigCreate(__arg0, ____pppRawMetricsConfig0);
            // Unlike the other creators, this one calls the NVPA_RawMetricsConfig constructor
            // directly with the pointer in __arg1 and false, rather than a __CreateInstance
            // factory. As with the others, the caller's variable is replaced whatever status is
            // returned.
            ppRawMetricsConfig = new global::CUPTI.NVPA_RawMetricsConfig((void*) __arg1, false);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigDestroy(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig)
        {
            // Forwards only the handle; the managed wrapper keeps its __Instance after the call.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            var __ret = __Internal.NVPA_RawMetricsConfigDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigDestroy(global::CUPTI.NVPW_RawMetricsConfigDestroyParams pParams)
        {
            // Params-block destroy for a raw metrics config.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigBeginPassGroup(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, global::CUPTI.NVPA_RawMetricsPassGroupOptions pRawMetricsPassGroupOptions)
        {
            // The config and the options block convert independently, so either one being null
            // becomes IntPtr.Zero on its own.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            var __arg1 = ReferenceEquals(pRawMetricsPassGroupOptions, null) ? global::System.IntPtr.Zero : pRawMetricsPassGroupOptions.__Instance;
            var __ret = __Internal.NVPA_RawMetricsConfigBeginPassGroup(__arg0, __arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigBeginPassGroup(global::CUPTI.NVPW_RawMetricsConfigBeginPassGroupParams pParams)
        {
            // Params-block begin; the config handle and any pass-group settings sit inside the
            // block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigBeginPassGroup(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigEndPassGroup(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig)
        {
            // End needs only the config handle; no options are passed.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            var __ret = __Internal.NVPA_RawMetricsConfigEndPassGroup(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigEndPassGroup(global::CUPTI.NVPW_RawMetricsConfigEndPassGroupParams pParams)
        {
            // Params-block end of a pass group.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigEndPassGroup(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigGetNumMetrics(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, ref ulong pNumMetrics)
        {
            // Only the config wrapper is converted; the count comes back through the pinned ref
            // below.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            // Pins pNumMetrics for the call so the metric count is written straight into the
            // caller's variable.
            fixed (ulong* __pNumMetrics1 = &pNumMetrics)
            {
                var __ret = __Internal.NVPA_RawMetricsConfigGetNumMetrics(__arg0, __pNumMetrics1);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_RawMetricsConfigGetNumMetrics(global::CUPTI.NVPW_RawMetricsConfigGetNumMetricsParams pParams)
        {
            // Params-block count query; the count is read from the block afterwards.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigGetNumMetrics(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigGetMetricProperties(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, ulong metricIndex, global::CUPTI.NVPA_RawMetricProperties pRawMetricProperties)
        {
            // The config and the properties block are converted separately.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            var __arg2 = ReferenceEquals(pRawMetricProperties, null) ? global::System.IntPtr.Zero : pRawMetricProperties.__Instance;
            // metricIndex travels as a plain ulong. An index past the config's metric count is not
            // checked here and is left to the native side.
            var __ret = __Internal.NVPA_RawMetricsConfigGetMetricProperties(__arg0, metricIndex, __arg2);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigGetMetricProperties(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams pParams)
        {
            // Params-block property query; the index and the results are both carried in the
            // block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigGetMetricProperties(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigAddMetrics(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, global::CUPTI.NVPA_RawMetricRequest pRawMetricRequests, ulong numMetricRequests)
        {
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            // Only one NVPA_RawMetricRequest wrapper is taken, and native code receives just its
            // address and numMetricRequests. Any requests after the first must therefore follow it
            // in the same contiguous memory.
            var __arg1 = ReferenceEquals(pRawMetricRequests, null) ? global::System.IntPtr.Zero : pRawMetricRequests.__Instance;
            // A null request wrapper is sent as IntPtr.Zero together with whatever count the
            // caller gave.
            var __ret = __Internal.NVPA_RawMetricsConfigAddMetrics(__arg0, __arg1, numMetricRequests);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigAddMetrics(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams pParams)
        {
            // Params-block add; the request array and its length are in the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigAddMetrics(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigIsAddMetricsPossible(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, global::CUPTI.NVPA_RawMetricRequest pRawMetricRequests, ulong numMetricRequests, byte* pIsPossible)
        {
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            // The request pointer and count follow the same contiguous-memory rule as AddMetrics.
            var __arg1 = ReferenceEquals(pRawMetricRequests, null) ? global::System.IntPtr.Zero : pRawMetricRequests.__Instance;
            // pIsPossible is a raw byte pointer from the caller, not a pinned ref. The caller has
            // to provide stable storage, such as a stack byte, for the answer.
            var __ret = __Internal.NVPA_RawMetricsConfigIsAddMetricsPossible(__arg0, __arg1, numMetricRequests, pIsPossible);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigIsAddMetricsPossible(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams pParams)
        {
            // Params-block feasibility check; the answer is read from the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigIsAddMetricsPossible(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigGenerateConfigImage(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig)
        {
            // Takes only the handle; the image is produced on the native side and read later with
            // GetConfigImage.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            var __ret = __Internal.NVPA_RawMetricsConfigGenerateConfigImage(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_RawMetricsConfigGenerateConfigImage(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams pParams)
        {
            // Params-block image generation.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigGenerateConfigImage(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigGetConfigImage(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, ulong bufferSize, byte* pBuffer, ref ulong pBufferSize)
        {
            // Converts the config; bufferSize and pBuffer pass through unchanged, so a null
            // pBuffer reaches native code as null.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            // Pins pBufferSize so a size can be written back into the caller's variable.
            // bufferSize itself is never compared with the real allocation behind pBuffer.
            fixed (ulong* __pBufferSize3 = &pBufferSize)
            {
                var __ret = __Internal.NVPA_RawMetricsConfigGetConfigImage(__arg0, bufferSize, pBuffer, __pBufferSize3);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_RawMetricsConfigGetConfigImage(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams pParams)
        {
            // Params-block image read; buffer, size and result size sit in the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigGetConfigImage(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_RawMetricsConfigGetNumPasses(global::CUPTI.NVPA_RawMetricsConfig pRawMetricsConfig, ref ulong pNumPipelinedPasses, ref ulong pNumIsolatedPasses)
        {
            // Converts the config before pinning the two out counts.
            var __arg0 = ReferenceEquals(pRawMetricsConfig, null) ? global::System.IntPtr.Zero : pRawMetricsConfig.__Instance;
            // Each ref parameter needs its own fixed statement, hence the nesting.
            fixed (ulong* __pNumPipelinedPasses1 = &pNumPipelinedPasses)
            {
                // Both pins last until the inner return leaves the blocks, so both counts are
                // written straight into the caller's variables.
                fixed (ulong* __pNumIsolatedPasses2 = &pNumIsolatedPasses)
                {
                    var __ret = __Internal.NVPA_RawMetricsConfigGetNumPasses(__arg0, __pNumPipelinedPasses1, __pNumIsolatedPasses2);
                    return __ret;
                }
            }
        }

        public static NVPA_Status NVPW_RawMetricsConfigGetNumPasses(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams pParams)
        {
            // Params-block pass-count query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_RawMetricsConfigGetNumPasses(__arg0);
            return __ret;
        }

        /// <summary>
        /// The builder wrapper is taken by ref so the wrapper of the created handle can be stored
        /// into the caller's variable.
        /// </summary>
        public static NVPA_Status NVPA_CounterDataBuilderCreate(global::CUPTI.NVPA_CounterDataBuilderOptions pOptions, ref global::CUPTI.NVPA_CounterDataBuilder ppCounterDataBuilder)
        {
            // Null options become IntPtr.Zero, as elsewhere.
            var __arg0 = ReferenceEquals(pOptions, null) ? global::System.IntPtr.Zero : pOptions.__Instance;
            // Seeds __arg1 from the caller's existing builder wrapper, or zero, so the native side
            // starts from that value.
            var __arg1 = ReferenceEquals(ppCounterDataBuilder, null) ? global::System.IntPtr.Zero : ppCounterDataBuilder.__Instance;
            // Pointer to the stack local into which native code can store the new builder handle.
            var ____pppCounterDataBuilder0 = new IntPtr(&__arg1);
            var __ret = __Internal.NVPA_CounterDataBuilderCreate(__arg0, ____pppCounterDataBuilder0);
            // Replaces the caller's builder wrapper with one built from __arg1, regardless of the
            // returned status; any earlier handle is not destroyed here.
            ppCounterDataBuilder = global::CUPTI.NVPA_CounterDataBuilder.__CreateInstance(__arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataBuilderCreate(global::CUPTI.NVPW_CounterDataBuilderCreateParams pParams)
        {
            // Params-block builder creation; any created handle stays inside the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataBuilderCreate(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataBuilderDestroy(global::CUPTI.NVPA_CounterDataBuilder pCounterDataBuilder)
        {
            // Forwards the builder handle; the managed wrapper is left unchanged.
            var __arg0 = ReferenceEquals(pCounterDataBuilder, null) ? global::System.IntPtr.Zero : pCounterDataBuilder.__Instance;
            var __ret = __Internal.NVPA_CounterDataBuilderDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataBuilderDestroy(global::CUPTI.NVPW_CounterDataBuilderDestroyParams pParams)
        {
            // Params-block builder destroy.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataBuilderDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataBuilderAddMetrics(global::CUPTI.NVPA_CounterDataBuilder pCounterDataBuilder, global::CUPTI.NVPA_RawMetricRequest pRawMetricRequests, ulong numMetricRequests)
        {
            // The builder and the request wrapper convert independently.
            var __arg0 = ReferenceEquals(pCounterDataBuilder, null) ? global::System.IntPtr.Zero : pCounterDataBuilder.__Instance;
            // The same single-address rule applies here: requests beyond the first must follow it
            // in the same memory for the count given.
            var __arg1 = ReferenceEquals(pRawMetricRequests, null) ? global::System.IntPtr.Zero : pRawMetricRequests.__Instance;
            var __ret = __Internal.NVPA_CounterDataBuilderAddMetrics(__arg0, __arg1, numMetricRequests);
            return __ret;
        }

        public static NVPA_Status NVPW_CounterDataBuilderAddMetrics(global::CUPTI.NVPW_CounterDataBuilderAddMetricsParams pParams)
        {
            // Params-block add for a builder.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataBuilderAddMetrics(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_CounterDataBuilderGetCounterDataPrefix(global::CUPTI.NVPA_CounterDataBuilder pCounterDataBuilder, ulong bufferSize, byte* pBuffer, ref ulong pBufferSize)
        {
            // Converts the builder; the buffer pointer and its stated size pass through unchanged.
            var __arg0 = ReferenceEquals(pCounterDataBuilder, null) ? global::System.IntPtr.Zero : pCounterDataBuilder.__Instance;
            // Pins pBufferSize so the prefix size is written into the caller's variable, mirroring
            // GetConfigImage.
            fixed (ulong* __pBufferSize3 = &pBufferSize)
            {
                var __ret = __Internal.NVPA_CounterDataBuilderGetCounterDataPrefix(__arg0, bufferSize, pBuffer, __pBufferSize3);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_CounterDataBuilderGetCounterDataPrefix(global::CUPTI.NVPW_CounterDataBuilderGetCounterDataPrefixParams pParams)
        {
            // Params-block prefix query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataBuilderGetCounterDataPrefix(__arg0);
            return __ret;
        }

        /// <summary>
        /// The context wrapper is taken by ref so the wrapper of the created handle can be stored
        /// into the caller's variable.
        /// </summary>
        public static NVPA_Status NVPA_MetricsContextCreate(global::CUPTI.NVPA_MetricsContextOptions pMetricsContextOptions, ref global::CUPTI.NVPA_MetricsContext ppMetricsContext)
        {
            // Options are converted first, as in the other creators.
            var __arg0 = ReferenceEquals(pMetricsContextOptions, null) ? global::System.IntPtr.Zero : pMetricsContextOptions.__Instance;
            // Seeds __arg1 with the caller's current context handle, or zero when the variable is
            // null.
            var __arg1 = ReferenceEquals(ppMetricsContext, null) ? global::System.IntPtr.Zero : ppMetricsContext.__Instance;
            // Address of the local that native code can overwrite with the new context handle.
            var ____pppMetricsContext0 = new IntPtr(&__arg1);
            var __ret = __Internal.NVPA_MetricsContextCreate(__arg0, ____pppMetricsContext0);
            // The caller's variable is rebuilt from __arg1 whatever status is returned. The
            // created context is released through one of the destroy methods below.
            ppMetricsContext = global::CUPTI.NVPA_MetricsContext.__CreateInstance(__arg1);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextDestroy(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // Forwards the context handle only; the wrapper object is not cleared.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextDestroy(global::CUPTI.NVPW_MetricsContextDestroyParams pParams)
        {
            // Params-block context destroy.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextDestroy(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextRunScript(global::CUPTI.NVPA_MetricsContext pMetricsContext, global::CUPTI.NVPA_MetricsScriptOptions pOptions)
        {
            // The context and script options are separate wrapper objects, each converted on its
            // own.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __arg1 = ReferenceEquals(pOptions, null) ? global::System.IntPtr.Zero : pOptions.__Instance;
            var __ret = __Internal.NVPA_MetricsContextRunScript(__arg0, __arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextRunScript(global::CUPTI.NVPW_MetricsContextRunScriptParams pParams)
        {
            // Params-block script run.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextRunScript(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextExecScriptBegin(global::CUPTI.NVPA_MetricsContext pMetricsContext, global::CUPTI.NVPA_MetricsExecOptions pOptions)
        {
            // Both objects convert independently; this begins an exec-script call that the End
            // method below closes.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __arg1 = ReferenceEquals(pOptions, null) ? global::System.IntPtr.Zero : pOptions.__Instance;
            var __ret = __Internal.NVPA_MetricsContextExecScriptBegin(__arg0, __arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextExecScriptBegin(global::CUPTI.NVPW_MetricsContextExecScriptBeginParams pParams)
        {
            // Params-block begin of script execution.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextExecScriptBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextExecScriptEnd(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // Takes only the context, so the context alone has to identify which begin this
            // closes.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextExecScriptEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextExecScriptEnd(global::CUPTI.NVPW_MetricsContextExecScriptEndParams pParams)
        {
            // Params-block end of script execution.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextExecScriptEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetCounterNamesBegin(global::CUPTI.NVPA_MetricsContext pMetricsContext, ref ulong pNumCounters, sbyte*** pppCounterNames)
        {
            // Converts the context; the count and the name list come back through different
            // routes.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            // pNumCounters is pinned like the other counts. pppCounterNames is forwarded as a raw
            // sbyte***, so the caller passes the address of its own sbyte** variable, and this
            // layer neither reads nor converts the names.
            fixed (ulong* __pNumCounters1 = &pNumCounters)
            {
                var __ret = __Internal.NVPA_MetricsContextGetCounterNamesBegin(__arg0, __pNumCounters1, pppCounterNames);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_MetricsContextGetCounterNamesBegin(global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams pParams)
        {
            // Params-block counter-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetCounterNamesBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetCounterNamesEnd(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // End carries only the context handle, so it has to be the same context the Begin call
            // used.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetCounterNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetCounterNamesEnd(global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams pParams)
        {
            // Params-block end of the counter-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetCounterNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetThroughputNamesBegin(global::CUPTI.NVPA_MetricsContext pMetricsContext, ref ulong pNumThroughputs, sbyte*** pppThroughputName)
        {
            // Same shape as the counter-name query: a pinned count and a caller-supplied sbyte***
            // for the list.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            // Pins pNumThroughputs for the duration of the native call.
            fixed (ulong* __pNumThroughputs1 = &pNumThroughputs)
            {
                var __ret = __Internal.NVPA_MetricsContextGetThroughputNamesBegin(__arg0, __pNumThroughputs1, pppThroughputName);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_MetricsContextGetThroughputNamesBegin(global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams pParams)
        {
            // Params-block throughput-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetThroughputNamesBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetThroughputNamesEnd(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // Closes the throughput-name query using the context handle alone.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetThroughputNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetThroughputNamesEnd(global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams pParams)
        {
            // Params-block end of the throughput-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetThroughputNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetRatioNamesBegin(global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams pParams)
        {
            // Ratio names are reachable only through the params block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetRatioNamesBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetRatioNamesEnd(global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams pParams)
        {
            // Params-block end of the ratio-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetRatioNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetMetricNamesBegin(global::CUPTI.NVPA_MetricsContext pMetricsContext, global::CUPTI.NVPA_MetricsEnumerationOptions pOptions)
        {
            // The context and the enumeration options convert independently; null options become
            // IntPtr.Zero.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __arg1 = ReferenceEquals(pOptions, null) ? global::System.IntPtr.Zero : pOptions.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetMetricNamesBegin(__arg0, __arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricNamesBegin(global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams pParams)
        {
            // Params-block metric-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricNamesBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetMetricNamesEnd(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // Closes the metric-name query using only the context.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetMetricNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricNamesEnd(global::CUPTI.NVPW_MetricsContextGetMetricNamesEndParams pParams)
        {
            // Params-block end of the metric-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricNamesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetThroughputBreakdownBegin(global::CUPTI.NVPA_MetricsContext pMetricsContext, string pThroughputName, sbyte*** pppCounterNames, sbyte*** pppSubThroughputNames)
        {
            // Only the context is converted here; the UTF-8 conversion of pThroughputName happens
            // in the __Internal declaration. Both sbyte*** outputs come straight from the caller.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetThroughputBreakdownBegin(__arg0, pThroughputName, pppCounterNames, pppSubThroughputNames);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetThroughputBreakdownBegin(global::CUPTI.NVPW_MetricsContextGetThroughputBreakdownBeginParams pParams)
        {
            // Params-block breakdown query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetThroughputBreakdownBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetThroughputBreakdownEnd(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // Closes the breakdown query using only the context handle.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetThroughputBreakdownEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetThroughputBreakdownEnd(global::CUPTI.NVPW_MetricsContextGetThroughputBreakdownEndParams pParams)
        {
            // Params-block end of the breakdown query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetThroughputBreakdownEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetMetricPropertiesBegin(global::CUPTI.NVPA_MetricsContext pMetricsContext, string pMetricName, global::CUPTI.NVPA_MetricProperties pMetricProperties)
        {
            // The context and the properties block are converted separately. The metric name is
            // marshaled to UTF-8 by the declaration.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __arg2 = ReferenceEquals(pMetricProperties, null) ? global::System.IntPtr.Zero : pMetricProperties.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetMetricPropertiesBegin(__arg0, pMetricName, __arg2);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricPropertiesBegin(global::CUPTI.NVPW_MetricsContextGetMetricPropertiesBeginParams pParams)
        {
            // Params-block metric-property query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricPropertiesBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextGetMetricPropertiesEnd(global::CUPTI.NVPA_MetricsContext pMetricsContext)
        {
            // Ends the property query by context alone.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextGetMetricPropertiesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricPropertiesEnd(global::CUPTI.NVPW_MetricsContextGetMetricPropertiesEndParams pParams)
        {
            // Params-block end of the property query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricPropertiesEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextSetCounterData(global::CUPTI.NVPA_MetricsContext pMetricsContext, byte* pCounterDataImage, ulong rangeIndex, byte isolated)
        {
            // Only the context is converted. The image pointer, range index and isolated byte are
            // forwarded exactly as given, so any byte value the caller picks reaches native code
            // unchanged.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __ret = __Internal.NVPA_MetricsContextSetCounterData(__arg0, pCounterDataImage, rangeIndex, isolated);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextSetCounterData(global::CUPTI.NVPW_MetricsContextSetCounterDataParams pParams)
        {
            // Params-block counter-data assignment.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextSetCounterData(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextSetUserData(global::CUPTI.NVPA_MetricsContext pMetricsContext, global::CUPTI.NVPA_MetricUserData pMetricUserData)
        {
            // The context and the user-data block convert independently.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            var __arg1 = ReferenceEquals(pMetricUserData, null) ? global::System.IntPtr.Zero : pMetricUserData.__Instance;
            var __ret = __Internal.NVPA_MetricsContextSetUserData(__arg0, __arg1);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextSetUserData(global::CUPTI.NVPW_MetricsContextSetUserDataParams pParams)
        {
            // Params-block user-data assignment.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextSetUserData(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPA_MetricsContextEvaluateToGpuValues(global::CUPTI.NVPA_MetricsContext pMetricsContext, ulong numMetrics, sbyte** ppMetricNames, ref double pMetricValues)
        {
            // Converts the context; the metric names go through as the caller's raw sbyte** array.
            var __arg0 = ReferenceEquals(pMetricsContext, null) ? global::System.IntPtr.Zero : pMetricsContext.__Instance;
            // Only the address of the single referenced double is pinned and passed. Any further
            // values the native side writes land in the memory that follows it, so for numMetrics
            // 3 the reference should be the first of three consecutive doubles.
            fixed (double* __pMetricValues3 = &pMetricValues)
            {
                var __ret = __Internal.NVPA_MetricsContextEvaluateToGpuValues(__arg0, numMetrics, ppMetricNames, __pMetricValues3);
                return __ret;
            }
        }

        public static NVPA_Status NVPW_MetricsContextEvaluateToGpuValues(global::CUPTI.NVPW_MetricsContextEvaluateToGpuValuesParams pParams)
        {
            // Params-block evaluation; the names, count and output values are all in the block.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextEvaluateToGpuValues(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricSuffixBegin(global::CUPTI.NVPW_MetricsContextGetMetricSuffixBeginParams pParams)
        {
            // Suffix queries exist only in params-block form.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricSuffixBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricSuffixEnd(global::CUPTI.NVPW_MetricsContextGetMetricSuffixEndParams pParams)
        {
            // Params-block end of the suffix query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricSuffixEnd(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricBaseNamesBegin(global::CUPTI.NVPW_MetricsContextGetMetricBaseNamesBeginParams pParams)
        {
            // Base-name queries likewise exist only in params-block form.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricBaseNamesBegin(__arg0);
            return __ret;
        }

        public static NVPA_Status NVPW_MetricsContextGetMetricBaseNamesEnd(global::CUPTI.NVPW_MetricsContextGetMetricBaseNamesEndParams pParams)
        {
            // Params-block end of the base-name query.
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_MetricsContextGetMetricBaseNamesEnd(__arg0);
            return __ret;
        }

        /// <summary>
        /// Declared private directly in the class, so the only route to it is the
        /// NVPW_RawMetricsConfigCreate method below. Its managed name differs from the bound
        /// symbol, NVPW_CUDA_RawMetricsConfig_Create.
        /// </summary>
        [DllImport("nvperf_host", CallingConvention = CallingConvention.Cdecl, EntryPoint = "NVPW_CUDA_RawMetricsConfig_Create")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern NVPA_Status NVPW_CUDA_RawMetricsConfigCreate(IntPtr pParams);

        /// <summary>
        /// Also private, and reached only through NVPW_MetricsContextGetCounterProperties, whose
        /// public name leaves off the _Begin of the symbol.
        /// </summary>
        [DllImport("nvperf_host", CallingConvention = CallingConvention.Cdecl, EntryPoint = "NVPW_MetricsContext_GetCounterProperties_Begin")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern NVPA_Status NVPW_MetricsContextGetCounterPropertiesBegin(IntPtr pParams);

        /// <summary>
        /// Creates the raw metrics configuration of the chip named in the params block; the new
        /// configuration is returned in its PRawMetricsConfig.
        /// </summary>
        public static NVPA_Status NVPW_RawMetricsConfigCreate(global::CUPTI.NVPW_RawMetricsConfigCreateParams pParams)
        {
            // Same null-to-IntPtr.Zero conversion as every other params-block method.
            var __arg0 = ReferenceEquals(pParams, null) ? IntPtr.Zero : pParams.__Instance;
            // Returns the status of the CUDA-specific create symbol directly; the new config
            // handle is left in the params block.
            return NVPW_CUDA_RawMetricsConfigCreate(__arg0);
        }

        /// <summary>
        /// Reads the description and hardware unit of the counter named in the params block.
        /// </summary>
        public static NVPA_Status NVPW_MetricsContextGetCounterProperties(global::CUPTI.NVPW_MetricsContextGetCounterPropertiesParams pParams)
        {
            // A null params object is sent as IntPtr.Zero.
            var __arg0 = ReferenceEquals(pParams, null) ? IntPtr.Zero : pParams.__Instance;
            // Calls the _Begin entry point and returns its status unchanged; the counter details
            // are read from the params block.
            return NVPW_MetricsContextGetCounterPropertiesBegin(__arg0);
        }
    }
}
