namespace CUPTI
{
    /// <summary>
    /// Types of synchronization records (cupti_activity.h). Values are those of the native header.
    /// </summary>
    public enum CUptiActivitySynchronizationType
    {
        CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_UNKNOWN = 0,
        CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_EVENT_SYNCHRONIZE = 1,
        CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_STREAM_WAIT_EVENT = 2,
        CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_STREAM_SYNCHRONIZE = 3,
        CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_CONTEXT_SYNCHRONIZE = 4,
        CUPTI_ACTIVITY_SYNCHRONIZATION_TYPE_FORCE_INT = 0x7fffffff
    }
}
