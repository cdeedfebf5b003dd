using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CUPTI
{
    /// <summary>
    /// Static wrappers over the native metric functions. Each one pins its ref arguments only for
    /// the length of the native call and hands back the CUptiResult as is, so error codes are
    /// returned rather than turned into exceptions.
    /// </summary>
    public unsafe class cupti_metrics
    {
        /// <summary>
        /// <para>Get the total number of metrics available on any device.</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// </returns>
        /// <param name="numMetrics">Returns the number of metrics</param>
        public static CUptiResult CuptiGetNumMetrics(ref uint numMetrics)
        {
            // Pinning keeps numMetrics at one address while the native side writes the count
            // through the pointer.
            fixed (uint* __p1 = &numMetrics)
            {
                var __ret = __Internal.CuptiGetNumMetrics(__p1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get all the metrics available on any device.</para>
        /// </summary>
        /// <param name="arraySizeBytes">IN: size of metricArray in bytes OUT: number of bytes written</param>
        /// <param name="metricArray">Returns the IDs of the metrics</param>
        public static CUptiResult CuptiEnumMetrics(ref ulong arraySizeBytes, ref uint metricArray)
        {
            // Both sizes are in bytes, not element counts. To read N metric IDs, pass ref ids[0]
            // of an array of at least N uints and arraySizeBytes = N * 4; for example, 25 IDs need
            // 100 bytes. Pinning the first element pins the whole array, and on return
            // arraySizeBytes holds the number of bytes written.
            fixed (ulong* __p0 = &arraySizeBytes)
            fixed (uint* __p1 = &metricArray)
            {
                var __ret = __Internal.CuptiEnumMetrics(__p0, __p1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get the number of metrics for a given device.</para>
        /// </summary>
        /// <param name="device">The CUDA device</param>
        /// <param name="numMetrics">Returns the number of metrics available for the device</param>
        public static CUptiResult CuptiDeviceGetNumMetrics(int device, ref uint numMetrics)
        {
            fixed (uint* __p1 = &numMetrics)
            {
                var __ret = __Internal.CuptiDeviceGetNumMetrics(device, __p1);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get the metrics for a device.</para>
        /// </summary>
        /// <param name="device">The CUDA device</param>
        /// <param name="arraySizeBytes">IN: size of metricArray in bytes OUT: number of bytes written</param>
        /// <param name="metricArray">Returns the IDs of the metrics for the device</param>
        public static CUptiResult CuptiDeviceEnumMetrics(int device, ref ulong arraySizeBytes, ref uint metricArray)
        {
            // This follows the same byte-size rule as CuptiEnumMetrics. Size the array from
            // CuptiDeviceGetNumMetrics for the same device, at 4 bytes per ID.
            fixed (ulong* __p1 = &arraySizeBytes)
            fixed (uint* __p2 = &metricArray)
            {
                var __ret = __Internal.CuptiDeviceEnumMetrics(device, __p1, __p2);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get a metric attribute.</para>
        /// </summary>
        /// <param name="metric">ID of the metric</param>
        /// <param name="attrib">The metric attribute to read</param>
        /// <param name="valueSize">IN: size of value buffer in bytes OUT: number of bytes written</param>
        /// <param name="value">Returns the attribute's value</param>
        public static CUptiResult CuptiMetricGetAttribute(uint metric, CUptiMetricAttribute attrib, ref ulong valueSize, IntPtr value)
        {
            // Only valueSize is pinned here. value is passed straight through, so it must already
            // point to unmanaged or pinned memory of at least valueSize bytes that stays valid
            // until the call returns.
            fixed (ulong* __p2 = &valueSize)
            {
                var __ret = __Internal.CuptiMetricGetAttribute(metric, attrib, __p2, value);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Find a metric by name.</para>
        /// </summary>
        /// <param name="device">The CUDA device</param>
        /// <param name="metricName">The name of the metric to find</param>
        /// <param name="metric">Returns the ID of the found metric</param>
        public static CUptiResult CuptiMetricGetIdFromName(int device, string metricName, ref uint metric)
        {
            // metricName crosses as UTF-8 because of the LPUTF8Str marshalling on the native
            // declaration. The found ID is written only through the pinned pointer.
            fixed (uint* __p2 = &metric)
            {
                var __ret = __Internal.CuptiMetricGetIdFromName(device, metricName, __p2);
                return __ret;
            }
        }

        /// <summary>
        /// <para>Get number of events required to calculate a metric.</para>
        /// </summary>
        /// <param name="metric">ID of the metric</param>
        /// <param name="numEvents">Returns the number of events required for the metric</param>
        public static CUptiResult CuptiMetricGetNumEvents(uint metric, ref uint numEvents)
        {
            // The count returned here sizes the buffer for CuptiMetricEnumEvents, at 4 bytes per
            // event ID.
            fixed (uint* __p1 = &numEvents)
            {
                var __ret = __Internal.CuptiMetricGetNumEvents(metric, __p1);
                return __ret;
            }
        }
        
        /// <summary>
        /// <para>Get all the event IDs for a metric.</para>
        /// <para>Returns all the event IDs in \p eventIdArray for a metric specified by \p</para>
        /// <para>metric. Event IDs can be used to query the name, properties, and</para>
        /// <para>data. \p eventIdArray is allocated by the caller and must be large</para>
        /// <para>enough to hold all the event IDs for the metric. The number of</para>
        /// <para>event IDs can be determined by using cuptiMetricGetNumEvents().</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_NOT_READY if conditions necessary to query metrics</para>
        /// <para>are not set up</para>
        /// <para>\retval CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT if \p</para>
        /// <para>eventIdArraySizeBytes is not sufficient to hold all the event IDs for</para>
        /// <para>the metric</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_ID if the metric id is invalid</para>
        /// <para>\retval CUPTI_ERROR_INVALID_OPERATION if called when replay mode or</para>
        /// <para>autorange mode is enabled</para>
        /// </returns>
        /// <param name="metric">ID of the metric</param>
        /// <param name="eventIdArraySizeBytes">IN: size of eventIdArray in bytes OUT:</param>
        /// <param name="eventIdArray">Returns the IDs of the events required to</param>
        public static CUptiResult CuptiMetricEnumEvents(uint metric, ref ulong eventIdArraySizeBytes, ref uint eventIdArray)
        {
            // eventIdArraySizeBytes is in bytes, so a metric with 3 events needs ref ids[0] of a
            // uint array of length 3 and a size of 12. The order of these IDs is the order the
            // value array must follow in CuptiMetricGetValue.
            fixed (ulong* __p2 = &eventIdArraySizeBytes)
            fixed (uint* __p3 = &eventIdArray)
            {
                var __ret = __Internal.CuptiMetricEnumEvents(metric, __p2, __p3);
                return __ret;
            }
        }
        
        /// <summary>
        /// <para>Get the number of properties for a metric.</para>
        /// <para>Returns the number of properties in \p numProp for a metric specified</para>
        /// <para>by \p metric.</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_NOT_READY if conditions necessary to query metrics are</para>
        /// <para>not set up</para>
        /// <para>\retval CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT if \p</para>
        /// <para>eventIdArraySizeBytes is not sufficient to hold all the event IDs for the</para>
        /// <para>metric</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_ID if the metric id is invalid</para>
        /// <para>\retval CUPTI_ERROR_INVALID_OPERATION if called when replay mode or</para>
        /// <para>autorange mode is enabled</para>
        /// </returns>
        /// <param name="metric">ID of the metric</param>
        /// <param name="numProp">number of properties</param>
        public static CUptiResult CuptiMetricGetNumProperties(uint metric, ref uint numProp)
        {
            // Use this count to size the buffer for CuptiMetricEnumProperties.
            fixed (uint* __p4 = &numProp)
            {
                var __ret = __Internal.CuptiMetricGetNumProperties(metric, __p4);
                return __ret;
            }
        }
        
        /// <summary>
        /// <para>Enumerates the properties of a metric. An array of the</para>
        /// <para>properties is returned in the propIdArray buffer. propIdArraySizeBytes</para>
        /// <para>indicates the size of the propIdArray buffer. The buffer must be large</para>
        /// <para>enough to hold all of the property IDs of the metric. The number of</para>
        /// <para>property IDs can be determined by using the function</para>
        /// <para>cuptiMetricGetNumProperties().</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_NOT_READY if conditions necessary to query metrics are</para>
        /// <para>not set up</para>
        /// <para>\retval CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT if \p</para>
        /// <para>eventIdArraySizeBytes is not sufficient to hold all the event IDs for the</para>
        /// <para>metric</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_ID if the metric id is invalid</para>
        /// <para>\retval CUPTI_ERROR_INVALID_OPERATION if called when replay mode or</para>
        /// <para>autorange mode is enabled</para>
        /// </returns>
        /// <param name="metric">ID of the metric</param>
        /// <param name="propIdArraySizeBytes">IN: size of propIdArray in bytes OUT: number</param>
        /// <param name="propIdArray">Returns the property IDs required to</param>
        public static CUptiResult CuptiMetricEnumProperties(uint metric, ref ulong propIdArraySizeBytes, ref CUptiMetricPropertyID propIdArray)
        {
            // propIdArraySizeBytes is the property count times sizeof(CUptiMetricPropertyID).
            // propIdArray is the first element of a caller-owned array of at least that many
            // bytes.
            fixed (ulong* __p5 = &propIdArraySizeBytes)
            fixed (CUptiMetricPropertyID* __p6 = &propIdArray)
            {
                var __ret = __Internal.CuptiMetricEnumProperties(metric, __p5, __p6);
                return __ret;
            }
        }
        
        /// <summary>
        /// <para>For a metric get the groups of events that must be collected</para>
        /// <para>simultaneously to enable calculation of that metric.</para>
        /// <para>An array of event groups is returned in \p eventGroupSets,</para>
        /// <para>indicating all possible group sets for a metric. One event</para>
        /// <para>group in each of the returned group sets is guaranteed to</para>
        /// <para>contain all the events needed to calculate the metric.</para>
        /// <para>Profiling should be enabled before calling this function otherwise</para>
        /// <para>function will return error code CUPTI_ERROR_INVALID_OPERATION.</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_INVALID_OPERATION if called without enabling profiling</para>
        /// <para>\retval CUPTI_ERROR_INVALID_PARAMETER if \p context is NULL or not valid</para>
        /// </returns>
        /// <param name="context">The context for event collection</param>
        /// <param name="metric">ID of the metric</param>
        /// <param name="eventGroupSets">Returns a CUpti_EventGroupSets object that indicates the</param>
        public static CUptiResult CuptiMetricGetRequiredEventGroupSets(CUctx_st context, uint metric, ref CUptiEventGroupSets eventGroupSets)
        {
            // A null context becomes a zero pointer, which the native call rejects with
            // CUPTI_ERROR_INVALID_PARAMETER; the wrapper itself does not throw.
            var __arg0 = context is null ? System.IntPtr.Zero : context.__Instance;
            var __arg2 = eventGroupSets is null ? System.IntPtr.Zero : eventGroupSets.__Instance;
            var __ret = __Internal.CuptiMetricGetRequiredEventGroupSets(__arg0, metric, new IntPtr(&__arg2));
            eventGroupSets = new CUptiEventGroupSets(__arg2.ToPointer(), false);
            return __ret;
        }
        
        /// <summary>
        /// <para>For the specified metrics, generate the set of event groups</para>
        /// <para>that must be collected simultaneously to enable calculation</para>
        /// <para>of those metrics.</para>
        /// <para>For the specified context generate the sets of event groups</para>
        /// <para>required for collecting the specified metrics.</para>
        /// <para>An array of pointers to event group sets is returned in the \p eventGroupPasses,</para>
        /// <para>indicating all possible group sets for all the metrics. Event</para>
        /// <para>groups in a group set are guaranteed to contain all the</para>
        /// <para>events needed to calculate the specified metrics.</para>
        /// <para>To reset the profiling session call \brief cuptiProfilerEndSession and</para>
        /// <para>\brief cuptiProfilerBeginSession.</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_INVALID_PARAMETER if \p context is NULL</para>
        /// </returns>
        /// <param name="context">The context for event collection</param>
        /// <param name="metricIdArraySizeBytes">The size of the metricIdArray in bytes</param>
        /// <param name="metricIdArray">Array of metric ids</param>
        /// <param name="eventGroupPasses">Returns a CUpti_EventGroupSets object that indicates the</param>
        public static CUptiResult CuptiMetricCreateEventGroupSets(CUctx_st context, ulong metricIdArraySizeBytes, ref uint metricIdArray, ref CUptiEventGroupSets eventGroupPasses)
        {
            // A null context is passed as a zero pointer here too, and the native call reports it
            // as CUPTI_ERROR_INVALID_PARAMETER.
            var __arg0 = context is null ? System.IntPtr.Zero : context.__Instance;
            fixed (uint* __p2 = &metricIdArray)
            {
                // The native side receives the address of this local and writes the pointer to the
                // group sets it creates into it. metricIdArraySizeBytes is 4 bytes per metric ID,
                // so 2 metrics give 8.
                var __arg3 = eventGroupPasses is null ? System.IntPtr.Zero : eventGroupPasses.__Instance;
                var __ret = __Internal.CuptiMetricCreateEventGroupSets(__arg0, metricIdArraySizeBytes, __p2, new IntPtr(&__arg3));
                // eventGroupPasses is replaced whatever the return code, so check the returned
                // result before using the new wrapper.
                eventGroupPasses = new CUptiEventGroupSets(__arg3.ToPointer(), false);
                return __ret;
            }
        }
        
        /// <summary>
        /// <para>For a set of events and metric, return the value</para>
        /// <para>for that metric.</para>
        /// <para>Use the function to get the metric's value.</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_NOT_READY if the event values are not ready</para>
        /// <para>\retval CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT if any of the arrays</para>
        /// <para>specified by \p eventIdArraySizeBytes, or \p eventValueArraySizeBytes</para>
        /// <para>is too small</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_ID if the metric is invalid</para>
        /// <para>\retval CUPTI_ERROR_OUT_OF_MEMORY unable to allocate enough memory to</para>
        /// <para>calculate the metric value</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_VALUE if the computed metric value</para>
        /// <para>cannot be represented in the metric's value type. For example, if the metric</para>
        /// <para>value type is UINT64 but the computed value is a floating point value</para>
        /// </returns>
        /// <param name="device">The CUDA device that the metric is being calculated for</param>
        /// <param name="metric">The metric ID</param>
        /// <param name="eventIdArraySizeBytes">Size of eventIdArray in bytes</param>
        /// <param name="eventIdArray">Array containing IDs of events that are required</param>
        /// <param name="eventValueArraySizeBytes">Size of eventValueArray in bytes</param>
        /// <param name="eventValueArray">Event values. These must be in the same order as</param>
        /// <param name="timeDuration">For NvLink Metrics, the normalization is done with</param>
        /// <param name="metricValue">Returns the value for the metric</param>
        public static CUptiResult CuptiMetricGetValue(int device, uint metric, ulong eventIdArraySizeBytes, ref uint eventIdArray, ulong eventValueArraySizeBytes, ref ulong eventValueArray, ulong timeDuration, ref CUptiMetricValue metricValue)
        {
            // Event IDs are 4 bytes each and event values 8 bytes each, so 3 events need sizes of
            // 12 and 24. Value i must belong to ID i.
            fixed (uint* __p2 = &eventIdArray)
            fixed (ulong* __p5 = &eventValueArray)
            {
                // Pinning boxes a copy of the value struct, which gives native code a stable
                // address for its output. The result is read back from that box, not from the
                // original metricValue.
                var __metricValue0 = GCHandle.Alloc(metricValue.__Instance, GCHandleType.Pinned);
                var __ret = __Internal.CuptiMetricGetValue(device, metric, eventIdArraySizeBytes, __p2, eventValueArraySizeBytes, __p5, timeDuration, __metricValue0.AddrOfPinnedObject());
                // The native output is read out of the pinned box here, before the handle is
                // released.
                metricValue = new CUptiMetricValue((CUptiMetricValue.__Internal)__metricValue0.Target, false);
                // Freeing the handle unpins the box. Without this, the box would stay pinned and
                // allocated for the rest of the process.
                __metricValue0.Free();
                return __ret;
            }
        }
        
        /// <summary>
        /// <para>For a set of events, metrics and properties, return</para>
        /// <para>the metric value which is a ratio of one hw event</para>
        /// <para>count over another hw event count with additional</para>
        /// <para>metric properties factored in.</para>
        /// </summary>
        /// <returns>
        /// <para>\retval CUPTI_SUCCESS</para>
        /// <para>\retval CUPTI_ERROR_NOT_READY if the event values are not ready</para>
        /// <para>\retval CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT if any of the arrays</para>
        /// <para>specified by \p eventIdArraySizeBytes, \p eventValueArraySizeBytes and, \p propValueArraySizeBytes</para>
        /// <para>are too small</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_ID if the metric is invalid</para>
        /// <para>\retval CUPTI_ERROR_OUT_OF_MEMORY unable to allocate enough memory to</para>
        /// <para>calculate the metric value</para>
        /// <para>\retval CUPTI_ERROR_INVALID_METRIC_VALUE if the computed metric value</para>
        /// <para>cannot be represented in the metric's value type. For example, if the metric</para>
        /// <para>value type is UINT64 but the computed value is a floating point value</para>
        /// </returns>
        /// <param name="metric">The metric ID</param>
        /// <param name="eventIdArraySizeBytes">Size of eventIdArray in bytes</param>
        /// <param name="eventIdArray">Array containing IDs of events that are</param>
        /// <param name="eventValueArraySizeBytes">Size of eventValueArray in bytes</param>
        /// <param name="eventValueArray">Event values. These must be in the same order</param>
        /// <param name="propIdArraySizeBytes">Size of propIdArray in bytes</param>
        /// <param name="propIdArray">Array containing IDs of the properties that are</param>
        /// <param name="propValueArraySizeBytes">Size of propValueArray in bytes</param>
        /// <param name="propValueArray">Metric property values. These must be in the same order</param>
        /// <param name="metricValue">Returns the value for the metric</param>
        public static CUptiResult CuptiMetricGetValue2(uint metric, ulong eventIdArraySizeBytes, ref uint eventIdArray, ulong eventValueArraySizeBytes, ref ulong eventValueArray, ulong propIdArraySizeBytes, ref CUptiMetricPropertyID propIdArray, ulong propValueArraySizeBytes, ref ulong propValueArray, ref CUptiMetricValue metricValue)
        {
            // Property IDs are sizeof(CUptiMetricPropertyID) bytes each and property values 8
            // bytes each. Each value array must follow the order of its ID array, so 2 properties
            // need 16 bytes of values.
            fixed (uint* __p2 = &eventIdArray)
            fixed (ulong* __p5 = &eventValueArray)
            fixed (CUptiMetricPropertyID* __p8 = &propIdArray)
            fixed (ulong* __p11 = &propValueArray)
            {
                var __metricValue0 = metricValue.__Instance;
                var __ret = __Internal.CuptiMetricGetValue2(metric, eventIdArraySizeBytes, __p2, eventValueArraySizeBytes, __p5, propIdArraySizeBytes, __p8, propValueArraySizeBytes, __p11, new IntPtr(&__metricValue0));
                metricValue = new CUptiMetricValue(__metricValue0, false);
                return __ret;
            }
        }

        /// <summary>
        /// These are P/Invoke entry points into the cupti library using the C calling convention.
        /// SuppressUnmanagedCodeSecurity drops the per-call permission stack walk. They are
        /// internal, so callers outside the assembly go through the wrappers above.
        /// </summary>
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiGetNumMetrics")]
            internal static extern CUptiResult CuptiGetNumMetrics(uint* numMetrics);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiEnumMetrics")]
            internal static extern CUptiResult CuptiEnumMetrics(ulong* arraySizeBytes, uint* metricArray);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceGetNumMetrics")]
            internal static extern CUptiResult CuptiDeviceGetNumMetrics(int device, uint* numMetrics);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiDeviceEnumMetrics")]
            internal static extern CUptiResult CuptiDeviceEnumMetrics(int device, ulong* arraySizeBytes, uint* metricArray);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetAttribute")]
            internal static extern CUptiResult CuptiMetricGetAttribute(uint metric, CUptiMetricAttribute attrib, ulong* valueSize, IntPtr value);

            /// <summary>
            /// LPUTF8Str marshals the managed string as a null-terminated UTF-8 buffer that lives
            /// only for the duration of the call.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetIdFromName")]
            internal static extern CUptiResult CuptiMetricGetIdFromName(int device, [MarshalAs(UnmanagedType.LPUTF8Str)] string metricName, uint* metric);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetNumEvents")]
            internal static extern CUptiResult CuptiMetricGetNumEvents(uint metric, uint* numEvents);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricEnumEvents")]
            internal static extern CUptiResult CuptiMetricEnumEvents(uint metric, ulong* eventIdArraySizeBytes, uint* eventIdArray);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetNumProperties")]
            internal static extern CUptiResult CuptiMetricGetNumProperties(uint metric, uint* numProp);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricEnumProperties")]
            internal static extern CUptiResult CuptiMetricEnumProperties(uint metric, ulong* propIdArraySizeBytes, CUptiMetricPropertyID* propIdArray);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetRequiredEventGroupSets")]
            internal static extern CUptiResult CuptiMetricGetRequiredEventGroupSets(IntPtr context, uint metric, IntPtr eventGroupSets);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricCreateEventGroupSets")]
            internal static extern CUptiResult CuptiMetricCreateEventGroupSets(IntPtr context, ulong metricIdArraySizeBytes, uint* metricIdArray, IntPtr eventGroupPasses);

            /// <summary>
            /// metricValue is the address of an output struct, which the wrapper supplies from a
            /// pinned box.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetValue")]
            internal static extern CUptiResult CuptiMetricGetValue(int device, uint metric, ulong eventIdArraySizeBytes, uint* eventIdArray, ulong eventValueArraySizeBytes, ulong* eventValueArray, ulong timeDuration, IntPtr metricValue);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="cuptiMetricGetValue2")]
            internal static extern CUptiResult CuptiMetricGetValue2(uint metric, ulong eventIdArraySizeBytes, uint* eventIdArray, ulong eventValueArraySizeBytes, ulong* eventValueArray, ulong propIdArraySizeBytes, CUptiMetricPropertyID* propIdArray, ulong propValueArraySizeBytes, ulong* propValueArray, IntPtr metricValue);
        }
    }
}
