// Stand-in for CUDA.NET (GASS.CUDA enumerations): the members the project names, with the numbers of the
// CUDA C headers (cuda.h, cuda_runtime_api.h); no CUDA device on this machine. Several callers name one
// value in more than one spelling (the C name and the CUDA.NET name): those are aliases of one value.
namespace GASS.CUDA
{
	/// <summary>Driver API result codes (CUresult).</summary>
	public enum CUResult
	{
		Success = 0, SUCCESS = Success,
		ErrorInvalidValue = 1, InvalidValue = ErrorInvalidValue,
		ErrorOutOfMemory = 2, OutOfMemory = ErrorOutOfMemory,
		ErrorNoDevice = 100,
		ErrorIllegalAddress = 700,
		ErrorLaunchTimeout = 702,
		ErrorLaunchFailed = 719,
	}

	/// <summary>Runtime API result codes (cudaError_t).</summary>
	public enum cudaError
	{
		cudaSuccess = 0, Success = cudaSuccess,
	}

	/// <summary>Flags of CUDA.Create / CUDA.Init (cuInit takes 0).</summary>
	public enum InitializationFlags
	{
		None = 0,
	}

	/// <summary>Element formats of CUDA arrays (CUarray_format).</summary>
	public enum CUArrayFormat
	{
		Unknown = 0,
		UnsignedInt8 = 0x01, Unsigned8 = UnsignedInt8, CU_AD_FORMAT_UNSIGNED_INT8 = UnsignedInt8,
		UnsignedInt16 = 0x02, Unsigned16 = UnsignedInt16, CU_AD_FORMAT_UNSIGNED_INT16 = UnsignedInt16,
		UnsignedInt32 = 0x03, Unsigned32 = UnsignedInt32, CU_AD_FORMAT_UNSIGNED_INT32 = UnsignedInt32,
		SignedInt8 = 0x08, Signed8 = SignedInt8, CU_AD_FORMAT_SIGNED_INT8 = SignedInt8,
		SignedInt16 = 0x09, Signed16 = SignedInt16, CU_AD_FORMAT_SIGNED_INT16 = SignedInt16,
		SignedInt32 = 0x0a, Signed32 = SignedInt32, CU_AD_FORMAT_SIGNED_INT32 = SignedInt32,
		Half = 0x10, HalfFloat = Half, Halffloat = Half, CU_AD_FORMAT_HALF = Half,
		Float = 0x20, CU_AD_FORMAT_FLOAT = Float,
		CU_AD_FORMAT_MAX = 0x7fffffff,
	}

	/// <summary>Memory types of copy descriptors (CUmemorytype).</summary>
	public enum CUMemoryType
	{
		Host = 1,
		Device = 2,
		Array = 3,
	}

	/// <summary>JIT/link options (CUjit_option).</summary>
	public enum CUjitOption
	{
		CU_JIT_WALL_TIME = 2, WallTime = CU_JIT_WALL_TIME,
		CU_JIT_INFO_LOG_BUFFER = 3, InfoLogBuffer = CU_JIT_INFO_LOG_BUFFER,
		CU_JIT_INFO_LOG_BUFFER_SIZE_BYTES = 4, InfoLogBufferSizeBytes = CU_JIT_INFO_LOG_BUFFER_SIZE_BYTES,
		CU_JIT_ERROR_LOG_BUFFER = 5, ErrorLogBuffer = CU_JIT_ERROR_LOG_BUFFER,
		CU_JIT_ERROR_LOG_BUFFER_SIZE_BYTES = 6, ErrorLogBufferSizeBytes = CU_JIT_ERROR_LOG_BUFFER_SIZE_BYTES,
		CU_JIT_OPTIMIZATION_LEVEL = 7, OptimizationLevel = CU_JIT_OPTIMIZATION_LEVEL, OPTIMIZATION_LEVEL = CU_JIT_OPTIMIZATION_LEVEL,
		CU_JIT_LOG_VERBOSE = 12, LogVerbose = CU_JIT_LOG_VERBOSE,
	}

	/// <summary>Linker input kinds (CUjitInputType).</summary>
	public enum CUjitInputType
	{
		PTX = 1,
		Library = 4, LIBRARY = Library,
	}

	/// <summary>Device attributes (CUdevice_attribute).</summary>
	public enum CUDeviceAttribute
	{
		CU_DEVICE_ATTRIBUTE_CLOCK_RATE = 13,
		CU_DEVICE_ATTRIBUTE_MULTIPROCESSOR_COUNT = 16,
		CU_DEVICE_ATTRIBUTE_INTEGRATED = 18,
		CU_DEVICE_ATTRIBUTE_CAN_MAP_HOST_MEMORY = 19,
		CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE1D_WIDTH = 21,
		CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_WIDTH = 22,
		CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_HEIGHT = 23,
		CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_WIDTH = 24,
		CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_HEIGHT = 25,
		CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_DEPTH = 26,
		CU_DEVICE_ATTRIBUTE_CONCURRENT_KERNELS = 31,
		CU_DEVICE_ATTRIBUTE_MAX_THREADS_PER_MULTIPROCESSOR = 39,
		CU_DEVICE_ATTRIBUTE_TEXTURE_PITCH_ALIGNMENT = 51,
		CU_DEVICE_ATTRIBUTE_COMPUTE_CAPABILITY_MAJOR = 75, COMPUTE_CAPABILITY_MAJOR = CU_DEVICE_ATTRIBUTE_COMPUTE_CAPABILITY_MAJOR,
		CU_DEVICE_ATTRIBUTE_MAX_SHARED_MEMORY_PER_MULTIPROCESSOR = 81,
		CU_DEVICE_ATTRIBUTE_COOPERATIVE_LAUNCH = 95,
		CU_DEVICE_ATTRIBUTE_COOPERATIVE_MULTI_DEVICE_LAUNCH = 96,
	}

	/// <summary>Kernel function attributes (CUfunction_attribute).</summary>
	public enum CUFunctionAttribute
	{
		CU_FUNC_ATTRIBUTE_MAX_THREADS_PER_BLOCK = 0,
		CU_FUNC_ATTRIBUTE_SHARED_SIZE_BYTES = 1,
		CU_FUNC_ATTRIBUTE_CONST_SIZE_BYTES = 2,
		CU_FUNC_ATTRIBUTE_LOCAL_SIZE_BYTES = 3,
		CU_FUNC_ATTRIBUTE_NUM_REGS = 4,
		CU_FUNC_ATTRIBUTE_MAX_DYNAMIC_SHARED_SIZE_BYTES = 8,
		CU_FUNC_ATTRIBUTE_PREFERRED_SHARED_MEMORY_CARVEOUT = 9,
	}

	/// <summary>Texture address modes (CUaddress_mode).</summary>
	public enum CUAddressMode
	{
		Clamp = 1, CU_TR_ADDRESS_MODE_CLAMP = Clamp,
		Border = 3, CU_TR_ADDRESS_MODE_BORDER = Border,
	}

	/// <summary>Texture filter modes (CUfilter_mode).</summary>
	public enum CUFilterMode
	{
		Point = 0, CU_TR_FILTER_MODE_POINT = Point,
		Linear = 1, CU_TR_FILTER_MODE_LINEAR = Linear,
	}

	/// <summary>Event creation flags (CUevent_flags).</summary>
	public enum CUEventFlags
	{
		DisableTiming = 2, CU_EVENT_DISABLE_TIMING = DisableTiming,
	}

	/// <summary>Cache preference of kernel functions (cudaFuncCache).</summary>
	public enum cudaFuncCache
	{
		cudaFuncCachePreferNone = 0,
		cudaFuncCachePreferShared = 1,
		cudaFuncCachePreferL1 = 2,
	}

	/// <summary>Flags of cudaMalloc3DArray (cudaArray*).</summary>
	public enum cudaCreateArrayFlags
	{
		cudaArraySurfaceLoadStore = 2, Surface = cudaArraySurfaceLoadStore,
	}

	/// <summary>Flags of cudaMallocManaged (cudaMemAttach*).</summary>
	public enum cudaMallocManagedFlags
	{
		Global = 1,
	}

	/// <summary>Graphics interop registration flags (CUgraphicsRegisterFlags).</summary>
	public enum CUGraphicsRegisterFlags
	{
		None = 0,
		ReadOnly = 1,
		WriteDiscard = 2,
	}
}
