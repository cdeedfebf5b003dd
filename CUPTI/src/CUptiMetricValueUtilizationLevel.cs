namespace CUPTI
{
    /// <summary>
    /// Utilization levels of utilization metrics (cupti_metrics.h). Values are those of the native
    /// header.
    /// </summary>
    public enum CUptiMetricValueUtilizationLevel
    {
        CUPTI_METRIC_VALUE_UTILIZATION_IDLE = 0,
        CUPTI_METRIC_VALUE_UTILIZATION_LOW = 2,
        CUPTI_METRIC_VALUE_UTILIZATION_MID = 5,
        CUPTI_METRIC_VALUE_UTILIZATION_HIGH = 8,
        CUPTI_METRIC_VALUE_UTILIZATION_MAX = 10,
        CUPTI_METRIC_VALUE_UTILIZATION_FORCE_INT = 0x7fffffff
    }
}
