namespace CUPTI
{
    /// <summary>
    /// Event collection modes (cupti_events.h). Values are those of the native header.
    /// </summary>
    public enum CUptiEventCollectionMode
    {
        CUPTI_EVENT_COLLECTION_MODE_CONTINUOUS = 0,
        CUPTI_EVENT_COLLECTION_MODE_KERNEL = 1,
        CUPTI_EVENT_COLLECTION_MODE_FORCE_INT = 0x7fffffff
    }
}
