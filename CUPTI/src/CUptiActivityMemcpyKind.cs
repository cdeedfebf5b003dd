namespace CUPTI
{
    /// <summary>
    /// Directions of memory copy records (cupti_activity.h). Values are those of the native header.
    /// </summary>
    public enum CUptiActivityMemcpyKind
    {
        CUPTI_ACTIVITY_MEMCPY_KIND_UNKNOWN = 0,
        CUPTI_ACTIVITY_MEMCPY_KIND_HTOD = 1,
        CUPTI_ACTIVITY_MEMCPY_KIND_DTOH = 2,
        CUPTI_ACTIVITY_MEMCPY_KIND_HTOA = 3,
        CUPTI_ACTIVITY_MEMCPY_KIND_ATOH = 4,
        CUPTI_ACTIVITY_MEMCPY_KIND_ATOA = 5,
        CUPTI_ACTIVITY_MEMCPY_KIND_ATOD = 6,
        CUPTI_ACTIVITY_MEMCPY_KIND_DTOA = 7,
        CUPTI_ACTIVITY_MEMCPY_KIND_DTOD = 8,
        CUPTI_ACTIVITY_MEMCPY_KIND_HTOH = 9,
        CUPTI_ACTIVITY_MEMCPY_KIND_PTOP = 10,
        CUPTI_ACTIVITY_MEMCPY_KIND_FORCE_INT = 0x7fffffff
    }
}
