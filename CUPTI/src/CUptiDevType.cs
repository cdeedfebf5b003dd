namespace CUPTI
{
    /// <summary>
    /// Device types at the ends of an NVLink (cupti_activity.h). Values are those of the native
    /// header.
    /// </summary>
    public enum CUptiDevType
    {
        CUPTI_DEV_TYPE_INVALID = 0,
        CUPTI_DEV_TYPE_GPU = 1,
        CUPTI_DEV_TYPE_NPU = 2,
        CUPTI_DEV_TYPE_FORCE_INT = 0x7fffffff
    }
}
