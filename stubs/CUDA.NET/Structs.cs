// Stand-in for CUDA.NET (copy and array descriptors of GASS.CUDA / GASS.CUDA.Types): plain structs with the
// fields of the CUDA C descriptors; no CUDA device on this machine.
using System;
using GASS.Types;

namespace GASS.CUDA
{
	/// <summary>A runtime API array handle (cudaArray_t).</summary>
	public struct cudaArray { public IntPtr Pointer; }
}

namespace GASS.CUDA.Types
{
	/// <summary>2-D copy descriptor (CUDA_MEMCPY2D).</summary>
	public struct CUDAMemCpy2D
	{
		public SizeT srcXInBytes, srcY;
		public CUMemoryType srcMemoryType;
		public IntPtr srcHost;
		public CUdeviceptr srcDevice;
		public CUarray srcArray;
		public SizeT srcPitch;
		public SizeT dstXInBytes, dstY;
		public CUMemoryType dstMemoryType;
		public IntPtr dstHost;
		public CUdeviceptr dstDevice;
		public CUarray dstArray;
		public SizeT dstPitch;
		public SizeT WidthInBytes, Height;
	}

	/// <summary>3-D copy descriptor (CUDA_MEMCPY3D).</summary>
	public struct CUDAMemCpy3D
	{
		public SizeT srcXInBytes, srcY, srcZ, srcLOD;
		public CUMemoryType srcMemoryType;
		public IntPtr srcHost;
		public CUdeviceptr srcDevice;
		public CUarray srcArray;
		public SizeT srcPitch, srcHeight;
		public SizeT dstXInBytes, dstY, dstZ, dstLOD;
		public CUMemoryType dstMemoryType;
		public IntPtr dstHost;
		public CUdeviceptr dstDevice;
		public CUarray dstArray;
		public SizeT dstPitch, dstHeight;
		public SizeT WidthInBytes, Height, Depth;
	}

	/// <summary>3-D array descriptor (CUDA_ARRAY3D_DESCRIPTOR).</summary>
	public struct CUDAArray3DDescriptor
	{
		public SizeT Width, Height, Depth;
		public CUArrayFormat Format;
		public uint NumChannels;
		public uint Flags;
	}

	/// <summary>Position of a 3-D copy (cudaPos).</summary>
	public struct cudaPos { public SizeT x, y, z; }

	/// <summary>Pitched device pointer (cudaPitchedPtr).</summary>
	public struct cudaPitchedPtr
	{
		public IntPtr ptr;
		public SizeT pitch, xsize, ysize;
	}

	/// <summary>Extent of a 3-D copy (cudaExtent).</summary>
	public struct cudaExtent { public SizeT width, height, depth; }

	/// <summary>Peer 3-D copy parameters (cudaMemcpy3DPeerParms).</summary>
	public struct cudaMemcpy3DPeerParms
	{
		public cudaArray srcArray;
		public cudaPos srcPos;
		public cudaPitchedPtr srcPtr;
		public int srcDevice;
		public cudaArray dstArray;
		public cudaPos dstPos;
		public cudaPitchedPtr dstPtr;
		public int dstDevice;
		public cudaExtent extent;
	}
}
