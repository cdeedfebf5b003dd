namespace CUPTI
{
    /// <summary>
    /// Event group attributes (cupti_events.h). Values are those of the native header.
    /// </summary>
    public enum CUptiEventGroupAttribute
    {
        CUPTI_EVENT_GROUP_ATTR_EVENT_DOMAIN_ID = 0,
        CUPTI_EVENT_GROUP_ATTR_PROFILE_ALL_DOMAIN_INSTANCES = 1,
        CUPTI_EVENT_GROUP_ATTR_USER_DATA = 2,
        CUPTI_EVENT_GROUP_ATTR_NUM_EVENTS = 3,
        CUPTI_EVENT_GROUP_ATTR_EVENTS = 4,
        CUPTI_EVENT_GROUP_ATTR_INSTANCE_COUNT = 5,
        CUPTI_EVENT_GROUP_ATTR_PROFILING_SCOPE = 6,
        CUPTI_EVENT_GROUP_ATTR_FORCE_INT = 0x7fffffff
    }
}
