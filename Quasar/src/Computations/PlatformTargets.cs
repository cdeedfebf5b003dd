/*
 * Bit flags naming compute platforms, each with a lowercase Description name; composite members OR
 * single bits and list those names comma-separated.
 */
using System;
using System.Reflection;
using System.ComponentModel;

namespace Quasar.Computations
{
	/// <summary>
	/// Platform targets.
	/// </summary>
    [Obfuscation(Exclude = true)]
	[Flags]
	public enum PlatformTargets
	{
		[Description("none")]
		None = 0,
		[Description("cpu")]
		CPU = 1,
		[Description("nvidia_cuda")]
		NVidia_CUDA = 2,
		[Description("nvidia_opencl")]
		NVidia_OpenCL = 4,
		[Description("amd_opencl")]
		AMD_OpenCL = 8,
		[Description("generic_opencl")]
		Generic_OpenCL = 16,
		[Description("arm_opencl")]
		ARM_OpenCL = 32,
		/// <summary>
		/// Bit 64 is unused, so Xilinx_FPGA_HLS sits at 128.
		/// </summary>
		[Description("xilinx_fpga_hls")]
		Xilinx_FPGA_HLS = 128,

		[Description("nvidia_cuda, nvidia_opencl")]
		NVidia = NVidia_CUDA | NVidia_OpenCL,
		[Description("amd_opencl")]
		AMD = AMD_OpenCL,
		/// <summary>
		/// GPU is 2|4|8|16 = 30 and OpenCL is 4|8|16 = 28, so neither includes ARM_OpenCL (32) or
		/// Xilinx_FPGA_HLS (128).
		/// </summary>
		[Description("nvidia_cuda, nvidia_opencl, amd_opencl, generic_opencl")]
		GPU = NVidia_CUDA | NVidia_OpenCL | AMD_OpenCL | Generic_OpenCL,
		[Description("nvidia_opencl, amd_opencl, generic_opencl")]
		OpenCL = NVidia_OpenCL | AMD_OpenCL | Generic_OpenCL,

		/// <summary>
		/// int.MaxValue sets every bit from 1 to 2^30, so HasFlag holds for each defined member,
		/// e.g. Default &amp; CPU == CPU.
		/// </summary>
		[Description("default")]
		Default = int.MaxValue
	}
}
