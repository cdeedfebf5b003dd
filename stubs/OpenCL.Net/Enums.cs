// Stands in for the enums of OpenCL.Net (the values are those of the OpenCL 1.2 headers, cl.h / cl_gl.h),
// only the members the project reads.
using System;

namespace OpenCL.Net
{
	/// <summary>OpenCL return codes.</summary>
	public enum ErrorCode
	{
		Success = 0, DeviceNotFound = -1, DeviceNotAvailable = -2, CompilerNotAvailable = -3, MemObjectAllocationFailure = -4,
		OutOfResources = -5, OutOfHostMemory = -6, ProfilingInfoNotAvailable = -7, MemCopyOverlap = -8, ImageFormatMismatch = -9,
		ImageFormatNotSupported = -10, BuildProgramFailure = -11, MapFailure = -12, MisalignedSubBufferOffset = -13,
		ExecStatusErrorForEventsInWaitList = -14, CompileProgramFailure = -15, LinkerNotAvailable = -16, LinkProgramFailure = -17,
		InvalidValue = -30, InvalidDeviceType = -31, InvalidPlatform = -32, InvalidDevice = -33, InvalidContext = -34,
		InvalidQueueProperties = -35, InvalidCommandQueue = -36, InvalidHostPtr = -37, InvalidMemObject = -38,
		InvalidImageFormatDescriptor = -39, InvalidImageSize = -40, InvalidSampler = -41, InvalidBinary = -42,
		InvalidBuildOptions = -43, InvalidProgram = -44, InvalidProgramExecutable = -45, InvalidKernelName = -46,
		InvalidKernelDefinition = -47, InvalidKernel = -48, InvalidArgIndex = -49, InvalidArgValue = -50, InvalidArgSize = -51,
		InvalidKernelArgs = -52, InvalidWorkDimension = -53, InvalidWorkGroupSize = -54, InvalidWorkItemSize = -55,
		InvalidGlobalOffset = -56, InvalidEventWaitList = -57, InvalidEvent = -58, InvalidOperation = -59, InvalidGLObject = -60,
		InvalidBufferSize = -61, InvalidGlobalWorkSize = -63, InvalidProperty = -64, PlatformNotFoundKhr = -1001
	}

	/// <summary>cl_device_type.</summary>
	[Flags]
	public enum DeviceType : ulong { Cpu = 2, Gpu = 4, Accelerator = 8, All = 0xFFFFFFFF }

	/// <summary>cl_device_info.</summary>
	public enum DeviceInfo : uint
	{
		Type = 0x1000, MaxComputeUnits = 0x1002, MaxWorkItemDimensions = 0x1003, MaxWorkGroupSize = 0x1004, MaxWorkItemSizes = 0x1005,
		MaxClockFrequency = 0x100C, AddressBits = 0x100D, MaxMemAllocSize = 0x1010, ImageSupport = 0x1016, MemBaseAddrAlign = 0x1019,
		GlobalMemSize = 0x101F, LocalMemSize = 0x1023, ExecutionCapabilities = 0x1029, QueueProperties = 0x102A, Name = 0x102B,
		Vendor = 0x102C, DriverVersion = 0x102D, Profile = 0x102E, Version = 0x102F, Extensions = 0x1030, Platform = 0x1031,
		HostUnifiedMemory = 0x1035
	}

	/// <summary>cl_platform_info.</summary>
	public enum PlatformInfo : uint { Name = 0x0902 }

	/// <summary>cl_device_exec_capabilities.</summary>
	[Flags]
	public enum DeviceCapabilities : ulong { Kernel = 1, Native = 2 }

	/// <summary>cl_command_queue_properties.</summary>
	[Flags]
	public enum CommandQueueProperties : ulong { OutOfOrderExecModeEnable = 1, ProfilingEnable = 2 }

	/// <summary>cl_mem_flags.</summary>
	[Flags]
	public enum MemFlags : ulong { ReadWrite = 1, ReadOnly = 4, AllocHostPtr = 16 }

	/// <summary>cl_context_properties keys (OpenGL sharing, cl_gl.h).</summary>
	public enum ContextProperties : long { GL_CONTEXT_KHR = 0x2008, WGL_HDC_KHR = 0x200B }

	/// <summary>cl_kernel_info.</summary>
	public enum KernelInfo : uint { FunctionName = 0x1190, NumArgs = 0x1191 }

	/// <summary>cl_kernel_work_group_info.</summary>
	public enum KernelWorkGroupInfo : uint { WorkGroupSize = 0x11B0, PreferredWorkGroupSizeMultiple = 0x11B3 }

	/// <summary>cl_program_build_info; the project reads the log as both Log and BuildLog.</summary>
	public enum ProgramBuildInfo : uint { BuildStatus = 0x1181, Log = 0x1183, BuildLog = Log }

	/// <summary>cl_build_status.</summary>
	public enum BuildStatus { Success = 0, None = -1, Error = -2, InProgress = -3 }

	/// <summary>cl_program_info.</summary>
	public enum ProgramInfo : uint { BinarySizes = 0x1165, Binaries = 0x1166 }

	/// <summary>Command execution status of an event.</summary>
	public enum ExecutionStatus { Complete = 0, Running = 1, Submitted = 2, Queued = 3 }

	/// <summary>cl_bool.</summary>
	public enum Bool : uint { False = 0, True = 1 }

	/// <summary>cl_buffer_create_type.</summary>
	public enum BufferCreateTypes : uint { Region = 0x1220 }
}
