namespace CUPTI
{
    /// <summary>
    /// Range modes of the profiler API (cupti_profiler_target.h). Values are those of the native
    /// header.
    /// </summary>
    public enum CUptiProfilerRange
    {
        CUPTI_Range_INVALID = 0,
        CUPTI_AutoRange = 1,
        CUPTI_UserRange = 2,
        CUPTI_Range_COUNT = 3
    }
}
