using System;

namespace Quasar
{
    /// <summary>
    /// Describes one computation device (CPU, CUDA GPU, OpenCL device or Hyperion device
    /// configuration). NativeInterface.ComputationDeviceInfo is its fixed-size native layout.
    /// </summary>
    [Serializable]
    public struct ComputationDeviceInfo
    {
        /// <summary>
        /// Kind of device.
        /// </summary>
        public ModuleTargets target;
        /// <summary>
        /// Index of the device among the devices of its kind.
        /// </summary>
        public int ordinal;
        /// <summary>
        /// Full device name.
        /// </summary>
        public string name;
        /// <summary>
        /// Short device name, for menus and lists.
        /// </summary>
        public string shortName;
        /// <summary>
        /// Device vendor.
        /// </summary>
        public string vendor;
        /// <summary>
        /// Version of the device driver.
        /// </summary>
        public string driverVersion;
        /// <summary>
        /// Total device memory in bytes.
        /// </summary>
        public long totalMemory;
        /// <summary>
        /// Whether the device can be used.
        /// </summary>
        public bool available;
        /// <summary>
        /// Hyperion device configuration file (*.device.xml) of the device, or null.
        /// </summary>
        public string deviceConfigFile;
    }
}
