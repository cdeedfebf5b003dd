namespace CUPTI
{
    /// <summary>
    /// Event domain attributes (cupti_events.h). Values are those of the native header.
    /// </summary>
    public enum CUptiEventDomainAttribute
    {
        CUPTI_EVENT_DOMAIN_ATTR_NAME = 0,
        CUPTI_EVENT_DOMAIN_ATTR_INSTANCE_COUNT = 1,
        CUPTI_EVENT_DOMAIN_ATTR_TOTAL_INSTANCE_COUNT = 3,
        CUPTI_EVENT_DOMAIN_ATTR_COLLECTION_METHOD = 4,
        CUPTI_EVENT_DOMAIN_ATTR_FORCE_INT = 0x7fffffff
    }
}
