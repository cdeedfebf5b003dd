namespace CUPTI
{
    /// <summary>
    /// Metric attributes (cupti_metrics.h). Values are those of the native header.
    /// </summary>
    public enum CUptiMetricAttribute
    {
        CUPTI_METRIC_ATTR_NAME = 0,
        CUPTI_METRIC_ATTR_SHORT_DESCRIPTION = 1,
        CUPTI_METRIC_ATTR_LONG_DESCRIPTION = 2,
        CUPTI_METRIC_ATTR_CATEGORY = 3,
        CUPTI_METRIC_ATTR_VALUE_KIND = 4,
        CUPTI_METRIC_ATTR_EVALUATION_MODE = 5,
        CUPTI_METRIC_ATTR_FORCE_INT = 0x7fffffff
    }
}
