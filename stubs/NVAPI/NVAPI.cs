// Stand-in for NVAPI (NVIDIA's GPU monitoring API, nvapi.dll, as wrapped in Quasar.Hardware.NVAPI): there is
// no NVIDIA GPU and no NVAPI on this machine. IsAvailable is false; the entry points find no GPU and report
// NVAPI_NVIDIA_DEVICE_NOT_FOUND without filling in any reading.
using System;
using System.Runtime.InteropServices;

namespace Quasar.Hardware
{
	/// <summary>The NVAPI entry points and structures the monitors read.</summary>
	public static class NVAPI
	{
		/// <summary>NVAPI status codes (NvAPI_Status).</summary>
		public enum NvStatus
		{
			OK = 0,
			NVIDIA_DEVICE_NOT_FOUND = -6,
		}

		/// <summary>Thermal sensor controllers (NV_THERMAL_CONTROLLER).</summary>
		public enum ThermalController
		{
			NONE = 0,
			GPU_INTERNAL = 1,
			UNKNOWN = -1,
		}

		public const int MAX_THERMAL_SENSORS_PER_GPU = 3;
		public const int MAX_USAGES_PER_GPU = 33;
		public const int MAX_MEMORY_VALUES_PER_GPU = 5;

		/// <summary>A physical GPU handle (NvPhysicalGpuHandle).</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct PhysicalGpuHandle
		{
			private readonly IntPtr ptr;
		}

		/// <summary>One thermal sensor reading (NV_GPU_THERMAL_SETTINGS sensor entry).</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct Sensor
		{
			public ThermalController Controller;
			public uint DefaultMinTemp;
			public uint DefaultMaxTemp;
			public uint CurrentTemp;
			public int Target;
		}

		/// <summary>Thermal readings of a GPU (NV_GPU_THERMAL_SETTINGS).</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct GPUThermalSettings
		{
			public uint Version;
			public uint Count;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_THERMAL_SENSORS_PER_GPU)]
			public Sensor[] Sensor;
		}

		/// <summary>Usage readings of a GPU (NV_GPU_USAGES).</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct Usages
		{
			public uint Version;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_USAGES_PER_GPU)]
			public uint[] Usage;
		}

		/// <summary>Memory readings of a GPU (NV_DISPLAY_DRIVER_MEMORY_INFO).</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MemoryInfo
		{
			public uint Version;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_MEMORY_VALUES_PER_GPU)]
			public uint[] Values;
		}

		// Structure versions: the structure size with the version number in the upper half.
		public static readonly uint GPU_THERMAL_SETTINGS_VER = (uint)Marshal.SizeOf(typeof(GPUThermalSettings)) | 0x10000;
		public static readonly uint GPU_USAGES_VER = (uint)Marshal.SizeOf(typeof(Usages)) | 0x10000;
		public static readonly uint GPU_MEMORY_INFO_VER = (uint)Marshal.SizeOf(typeof(MemoryInfo)) | 0x20000;

		public delegate NvStatus NvAPI_EnumPhysicalGPUsDelegate([Out] PhysicalGpuHandle[] gpuHandles, out int gpuCount);
		public delegate NvStatus NvAPI_GPU_GetThermalSettingsDelegate(PhysicalGpuHandle gpuHandle, int sensorIndex, ref GPUThermalSettings thermalSettings);
		public delegate NvStatus NvAPI_GPU_GetUsagesDelegate(PhysicalGpuHandle gpuHandle, ref Usages usages);

		/// <summary>False: no NVAPI library and no NVIDIA GPU on this machine.</summary>
		public static readonly bool IsAvailable = false;

		/// <summary>Lists the physical GPUs: none.</summary>
		public static readonly NvAPI_EnumPhysicalGPUsDelegate EnumPhysicalGPUs = NoGPUs;
		public static readonly NvAPI_GPU_GetThermalSettingsDelegate GPU_GetThermalSettings = NoThermalSettings;
		public static readonly NvAPI_GPU_GetUsagesDelegate GPU_GetUsages = NoUsages;

		/// <summary>The full name of a GPU: there is none, so the name stays null.</summary>
		public static NvStatus NvAPI_GPU_GetFullName(PhysicalGpuHandle gpuHandle, out string name)
		{
			name = null;
			return NvStatus.NVIDIA_DEVICE_NOT_FOUND;
		}

		private static NvStatus NoGPUs(PhysicalGpuHandle[] gpuHandles, out int gpuCount)
		{
			gpuCount = 0;
			return NvStatus.NVIDIA_DEVICE_NOT_FOUND;
		}

		private static NvStatus NoThermalSettings(PhysicalGpuHandle gpuHandle, int sensorIndex, ref GPUThermalSettings thermalSettings)
		{
			return NvStatus.NVIDIA_DEVICE_NOT_FOUND;
		}

		private static NvStatus NoUsages(PhysicalGpuHandle gpuHandle, ref Usages usages)
		{
			return NvStatus.NVIDIA_DEVICE_NOT_FOUND;
		}
	}
}
