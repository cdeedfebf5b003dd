namespace CUPTI
{
    /// <summary>
    /// Reasons why the clocks of a device are throttled (cupti_activity.h). Values are those of the
    /// native header.
    /// </summary>
    [global::System.Flags]
    public enum CUptiEnvironmentClocksThrottleReason : uint
    {
        CUPTI_CLOCKS_THROTTLE_REASON_GPU_IDLE = 1,
        CUPTI_CLOCKS_THROTTLE_REASON_USER_DEFINED_CLOCKS = 0x2,
        CUPTI_CLOCKS_THROTTLE_REASON_SW_POWER_CAP = 0x4,
        CUPTI_CLOCKS_THROTTLE_REASON_HW_SLOWDOWN = 0x8,
        CUPTI_CLOCKS_THROTTLE_REASON_UNKNOWN = 0x80000000,
        CUPTI_CLOCKS_THROTTLE_REASON_UNSUPPORTED = 0x40000000,
        CUPTI_CLOCKS_THROTTLE_REASON_NONE = 0,
        CUPTI_CLOCKS_THROTTLE_REASON_FORCE_INT = 0x7fffffff
    }
}
