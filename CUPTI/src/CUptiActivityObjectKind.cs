namespace CUPTI
{
    /// <summary>
    /// Kinds of objects that activity records refer to (cupti_activity.h). Values are those of the
    /// native header.
    /// </summary>
    public enum CUptiActivityObjectKind
    {
        CUPTI_ACTIVITY_OBJECT_UNKNOWN = 0,
        CUPTI_ACTIVITY_OBJECT_PROCESS = 1,
        CUPTI_ACTIVITY_OBJECT_THREAD = 2,
        CUPTI_ACTIVITY_OBJECT_DEVICE = 3,
        CUPTI_ACTIVITY_OBJECT_CONTEXT = 4,
        CUPTI_ACTIVITY_OBJECT_STREAM = 5,
        CUPTI_ACTIVITY_OBJECT_FORCE_INT = 0x7fffffff
    }
}
