using System;

namespace Quasar
{
    /// <summary>
    /// Contains all information about the CPU of the machine.
    /// </summary>
    [Serializable]
    public struct CPUInfo
    {
        /// <summary>
        /// Number of processing cores.
        /// </summary>
        public int numCPUcores;
        /// <summary>
        /// CPU name.
        /// </summary>
        public string cpuName;
        /// <summary>
        /// Platform (OS).
        /// </summary>
        public RuntimeSystem.Platforms platform;
        /// <summary>
        /// OS version.
        /// </summary>
        public Version platformVersion;
        /// <summary>
        /// Architecture (32, 64-bit).
        /// </summary>
        public int archBits;
        /// <summary>
        /// Total amount of memory.
        /// </summary>
        public long totalMemory;
    }

    /// <summary>
    /// Contains all information about the CUDA capabilities of the machine.
    /// </summary>
    [Serializable]
    public struct CUDAInfo
    {
        /// <summary>
        /// CUDA driver version.
        /// </summary>
        public Version driverVersion;
        /// <summary>
        /// CUDA runtime version.
        /// </summary>
        public Version runtimeVersion;
        /// <summary>
        /// Architecture (32, 64-bit).
        /// </summary>
        public int archBits;
        /// <summary>
        /// Is CUDA installed?
        /// </summary>
        public bool installed;
    }

    /// <summary>
    /// Contains all information about the OpenCL capabilities of the machine.
    /// </summary>
    [Serializable]
    public struct OpenCLInfo
    {
        /// <summary>
        /// OpenCL platform details.
        /// </summary>
        public OpenCLPlatformInfo[] platforms;
        /// <summary>
        /// Is OpenCL installed?
        /// </summary>
        public bool installed;
    }

    /// <summary>
    /// Contains OpenCL platform information.
    /// </summary>
    [Serializable]
    public struct OpenCLPlatformInfo
    {
        /// <summary>
        /// Platform name.
        /// </summary>
        public string name;
        /// <summary>
        /// Platform vendor.
        /// </summary>
        public string vendor;
        /// <summary>
        /// OpenCL version.
        /// </summary>
        public string version;
    }

    /// <summary>
    /// Contains all information about the machine.
    /// </summary>
    [Serializable]
    public struct MachineInfo
    {
        /// <summary>
        /// Name of computer.
        /// </summary>
        public string hostName;
        /// <summary>
        /// Name of network domain.
        /// </summary>
        public string domainName;
        /// <summary>
        /// Machine IP address
        /// </summary>
        public string ipAddress;
        /// <summary>
        /// Contains CPU information.
        /// </summary>
        public CPUInfo cpu;
        /// <summary>
        /// Contains CUDA information.
        /// </summary>
        public CUDAInfo cuda;
        /// <summary>
        /// Contains OpenCL information.
        /// </summary>
        public OpenCLInfo opencl;
        /// <summary>
        /// Contains information about all computation devices in the machine.
        /// </summary>
        public ComputationDeviceInfo[] computationDevices;
    }

} // namespace
