namespace CUPTI
{
    /// <summary>
    /// Device types of PCIe records (cupti_activity.h). Values are those of the native header.
    /// </summary>
    public enum CUptiPcieDeviceType
    {
        CUPTI_PCIE_DEVICE_TYPE_GPU = 0,
        CUPTI_PCIE_DEVICE_TYPE_BRIDGE = 1,
        CUPTI_PCIE_DEVICE_TYPE_FORCE_INT = 0x7fffffff
    }
}
