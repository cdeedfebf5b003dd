namespace CUPTI
{
    /// <summary>
    /// Callback domains (cupti_callbacks.h). Values are those of the native header.
    /// </summary>
    public enum CUptiCallbackDomain
    {
        CUPTI_CB_DOMAIN_INVALID = 0,
        CUPTI_CB_DOMAIN_DRIVER_API = 1,
        CUPTI_CB_DOMAIN_RUNTIME_API = 2,
        CUPTI_CB_DOMAIN_RESOURCE = 3,
        CUPTI_CB_DOMAIN_SYNCHRONIZE = 4,
        CUPTI_CB_DOMAIN_NVTX = 5,
        CUPTI_CB_DOMAIN_STATE = 6,
        CUPTI_CB_DOMAIN_SIZE = 7,
        CUPTI_CB_DOMAIN_FORCE_INT = 0x7fffffff
    }
}
