namespace CUPTI
{
    /// <summary>
    /// Whether an API callback is made on entry or on exit (cupti_callbacks.h). Values are those of
    /// the native header.
    /// </summary>
    public enum CUptiApiCallbackSite
    {
        CUPTI_API_ENTER = 0,
        CUPTI_API_EXIT = 1,
        CUPTI_API_CBSITE_FORCE_INT = 0x7fffffff
    }
}
