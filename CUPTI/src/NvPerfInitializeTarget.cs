/*
 * Declares two support-level enums whose explicit int values make 0 the unknown level in each.
 */
namespace CUPTI
{
    public enum NVPW_GpuArchitectureSupportLevel : int
    {
        NVPW_GPU_ARCHITECTURE_SUPPORT_LEVEL_UNKNOWN = 0,
        NVPW_GPU_ARCHITECTURE_SUPPORT_LEVEL_UNSUPPORTED = 1,
        NVPW_GPU_ARCHITECTURE_SUPPORT_LEVEL_SUPPORTED = 2
    }

    public enum NVPW_SliSupportLevel : int
    {
        NVPW_SLI_SUPPORT_LEVEL_UNKNOWN = 0,
        NVPW_SLI_SUPPORT_LEVEL_UNSUPPORTED = 1,
        NVPW_SLI_SUPPORT_LEVEL_SUPPORTED_NON_SLI_CONFIGURATION = 2
    }
}
