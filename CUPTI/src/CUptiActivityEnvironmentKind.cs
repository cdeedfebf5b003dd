namespace CUPTI
{
    /// <summary>
    /// Kinds of environment records (cupti_activity.h). Values are those of the native header.
    /// </summary>
    public enum CUptiActivityEnvironmentKind
    {
        CUPTI_ACTIVITY_ENVIRONMENT_UNKNOWN = 0,
        CUPTI_ACTIVITY_ENVIRONMENT_SPEED = 1,
        CUPTI_ACTIVITY_ENVIRONMENT_TEMPERATURE = 2,
        CUPTI_ACTIVITY_ENVIRONMENT_POWER = 3,
        CUPTI_ACTIVITY_ENVIRONMENT_COOLING = 4,
        CUPTI_ACTIVITY_ENVIRONMENT_COUNT = 5,
        CUPTI_ACTIVITY_ENVIRONMENT_KIND_FORCE_INT = 0x7fffffff
    }
}
