namespace CUPTI
{
    /// <summary>
    /// Flags for reading event values (cupti_events.h). Values are those of the native header.
    /// </summary>
    [global::System.Flags]
    public enum CUptiReadEventFlags
    {
        CUPTI_EVENT_READ_FLAG_NONE = 0,
        CUPTI_EVENT_READ_FLAG_FORCE_INT = 0x7fffffff
    }
}
