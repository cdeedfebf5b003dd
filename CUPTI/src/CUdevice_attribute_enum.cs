namespace CUPTI
{
    /// <summary>
    /// Driver API device attributes (cuda.h); the bindings carry the value through. Values are
    /// those of the native header.
    /// </summary>
    public enum CUdevice_attribute_enum
    {
    }
}
