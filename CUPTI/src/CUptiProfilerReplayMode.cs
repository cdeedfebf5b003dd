namespace CUPTI
{
    /// <summary>
    /// Replay modes of the profiler API (cupti_profiler_target.h). Values are those of the native
    /// header.
    /// </summary>
    public enum CUptiProfilerReplayMode
    {
        CUPTI_Replay_INVALID = 0,
        CUPTI_ApplicationReplay = 1,
        CUPTI_KernelReplay = 2,
        CUPTI_UserReplay = 3,
        CUPTI_Replay_COUNT = 4
    }
}
