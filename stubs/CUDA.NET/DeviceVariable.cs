// Stand-in for CUDA.NET (GASS.CUDA.CudaDeviceVariable<T>): a typed view of device memory, handed to the
// cuSOLVER and cuDNN calls; it holds the address and element count only (no CUDA device on this machine).
using GASS.CUDA.Types;
using GASS.Types;

namespace GASS.CUDA
{
	/// <summary>A typed device memory range: its address and element count (-1 when unknown).</summary>
	public class CudaDeviceVariable<T> where T : struct
	{
		/// <summary>An empty view (null address, no elements).</summary>
		public CudaDeviceVariable() : this(default(CUdeviceptr), 0) { }

		public CudaDeviceVariable(CUdeviceptr devicePointer, SizeT size)
		{
			DevicePointer = devicePointer;
			Size = size;
		}

		public CUdeviceptr DevicePointer { get; private set; }
		public SizeT Size { get; private set; }
	}
}
