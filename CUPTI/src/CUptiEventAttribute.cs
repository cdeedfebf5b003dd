namespace CUPTI
{
    /// <summary>
    /// Event attributes (cupti_events.h). Values are those of the native header.
    /// </summary>
    public enum CUptiEventAttribute
    {
        CUPTI_EVENT_ATTR_NAME = 0,
        CUPTI_EVENT_ATTR_SHORT_DESCRIPTION = 1,
        CUPTI_EVENT_ATTR_LONG_DESCRIPTION = 2,
        CUPTI_EVENT_ATTR_CATEGORY = 3,
        CUPTI_EVENT_ATTR_PROFILING_SCOPE = 5,
        CUPTI_EVENT_ATTR_FORCE_INT = 0x7fffffff
    }
}
