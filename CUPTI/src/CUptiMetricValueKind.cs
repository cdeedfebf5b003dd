namespace CUPTI
{
    /// <summary>
    /// Kinds of metric values (cupti_metrics.h). Values are those of the native header.
    /// </summary>
    public enum CUptiMetricValueKind
    {
        CUPTI_METRIC_VALUE_KIND_DOUBLE = 0,
        CUPTI_METRIC_VALUE_KIND_UINT64 = 1,
        CUPTI_METRIC_VALUE_KIND_PERCENT = 2,
        CUPTI_METRIC_VALUE_KIND_THROUGHPUT = 3,
        CUPTI_METRIC_VALUE_KIND_INT64 = 4,
        CUPTI_METRIC_VALUE_KIND_UTILIZATION_LEVEL = 5,
        CUPTI_METRIC_VALUE_KIND_NVTX_EXTENDED_PAYLOAD = 6,
        CUPTI_METRIC_VALUE_KIND_FORCE_INT = 0x7fffffff
    }
}
