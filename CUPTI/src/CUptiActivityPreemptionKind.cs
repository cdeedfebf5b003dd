namespace CUPTI
{
    /// <summary>
    /// Kinds of preemption records (cupti_activity.h). Values are those of the native header.
    /// </summary>
    public enum CUptiActivityPreemptionKind
    {
        CUPTI_ACTIVITY_PREEMPTION_KIND_UNKNOWN = 0,
        CUPTI_ACTIVITY_PREEMPTION_KIND_SAVE = 1,
        CUPTI_ACTIVITY_PREEMPTION_KIND_RESTORE = 2,
        CUPTI_ACTIVITY_PREEMPTION_KIND_FORCE_INT = 0x7fffffff
    }
}
