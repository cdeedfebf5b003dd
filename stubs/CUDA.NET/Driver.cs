// Stand-in for CUDA.NET (GASS.CUDA.CUDADriver and GASS.CUDA.CUDARuntime: the raw driver and runtime API):
// no CUDA device and no driver on this machine. Version reads answer 0.0 (what cuDriverGetVersion and
// cudaRuntimeGetVersion report with no driver installed); calls that need a device throw a CUDAException
// carrying CUResult.ErrorNoDevice.
using System;
using GASS.CUDA.Types;
using GASS.Types;

namespace GASS.CUDA
{
	/// <summary>The raw driver API (cu* functions).</summary>
	public static class CUDADriver
	{
		/// <summary>Driver version: 0.0, no driver installed.</summary>
		public static Version Version { get { return new Version(0, 0); } }

		public static CUResult cuCtxSetCurrent(CUcontext ctx) { throw CUDA.NoDevice(); }
		public static CUResult cuLaunchKernel(CUfunction f, uint gridDimX, uint gridDimY, uint gridDimZ, uint blockDimX, uint blockDimY, uint blockDimZ, uint sharedMemBytes, CUstream hStream, IntPtr[] kernelParams, IntPtr[] extra) { throw CUDA.NoDevice(); }
		public static CUResult cuLaunchCooperativeKernel(CUfunction f, uint gridDimX, uint gridDimY, uint gridDimZ, uint blockDimX, uint blockDimY, uint blockDimZ, uint sharedMemBytes, CUstream hStream, IntPtr[] kernelParams) { throw CUDA.NoDevice(); }
		public static CUResult cuDeviceGetName(byte[] name, int len, CUdevice dev) { throw CUDA.NoDevice(); }
		public static CUResult cuDevicePrimaryCtxReset(CUdevice dev) { throw CUDA.NoDevice(); }
		public static CUResult cuMemGetInfo_v2(ref SizeT free, ref SizeT total) { throw CUDA.NoDevice(); }
		public static CUResult cuModuleLoadData(ref CUmodule module, IntPtr image) { throw CUDA.NoDevice(); }
		public static CUResult cuModuleLoadData(ref CUmodule module, byte[] image) { throw CUDA.NoDevice(); }

		public static CUResult cuLinkCreate(uint numOptions, CUjitOption[] options, IntPtr[] optionValues, ref CUlinkstate state) { throw CUDA.NoDevice(); }
		public static CUResult cuLinkAddData(CUlinkstate state, CUjitInputType type, IntPtr data, SizeT size, string name, uint numOptions, CUjitOption[] options, IntPtr[] optionValues) { throw CUDA.NoDevice(); }
		public static CUResult cuLinkAddFile(CUlinkstate state, CUjitInputType type, string path, uint numOptions, CUjitOption[] options, IntPtr[] optionValues) { throw CUDA.NoDevice(); }
		public static CUResult cuLinkComplete(CUlinkstate state, out IntPtr cubinOut, out IntPtr sizeOut) { throw CUDA.NoDevice(); }
		public static CUResult cuLinkDestroy(CUlinkstate state) { throw CUDA.NoDevice(); }

		public static CUResult cuGraphicsMapResources(uint count, ref CUGraphicsResource resource, CUstream stream) { throw CUDA.NoDevice(); }
		public static CUResult cuGraphicsUnmapResources(uint count, ref CUGraphicsResource resource, CUstream stream) { throw CUDA.NoDevice(); }
		public static CUResult cuGraphicsUnregisterResource(CUGraphicsResource resource) { throw CUDA.NoDevice(); }
		public static CUResult cuGraphicsResourceGetMappedPointer(ref CUdeviceptr devPtr, ref SizeT size, CUGraphicsResource resource) { throw CUDA.NoDevice(); }
		public static CUResult cuGraphicsSubResourceGetMappedArray(ref CUarray array, CUGraphicsResource resource, uint arrayIndex, uint mipLevel) { throw CUDA.NoDevice(); }
	}

	/// <summary>The raw runtime API (cuda* functions).</summary>
	public static class CUDARuntime
	{
		/// <summary>Runtime version: 0.0, no CUDA runtime installed.</summary>
		public static Version Version { get { return new Version(0, 0); } }

		public static cudaError cudaDeviceReset() { throw CUDA.NoDevice(); }
		public static cudaError cudaMallocManaged(ref CUdeviceptr devPtr, SizeT size, cudaMallocManagedFlags flags) { throw CUDA.NoDevice(); }
		public static cudaError cudaMemcpy3DPeer(ref cudaMemcpy3DPeerParms p) { throw CUDA.NoDevice(); }
		public static cudaError cudaMemcpy3DPeerAsync(ref cudaMemcpy3DPeerParms p, cudaStream stream) { throw CUDA.NoDevice(); }
	}
}

namespace GASS.CUDA.OpenGL
{
	/// <summary>The driver's OpenGL interop API (cuGL* and cuGraphicsGL* functions).</summary>
	public static class CUOpenGLDriver
	{
		public static CUResult cuGLInit() { throw CUDA.NoDevice(); }
		public static CUResult cuGLRegisterBufferObject(uint buffer) { throw CUDA.NoDevice(); }
		public static CUResult cuGLUnregisterBufferObject(uint buffer) { throw CUDA.NoDevice(); }
		public static CUResult cuGLMapBufferObject(ref CUdeviceptr devPtr, ref SizeT size, uint buffer) { throw CUDA.NoDevice(); }
		public static CUResult cuGLMapBufferObjectAsync(ref CUdeviceptr devPtr, ref SizeT size, uint buffer, CUstream stream) { throw CUDA.NoDevice(); }
		public static CUResult cuGLUnmapBufferObject(uint buffer) { throw CUDA.NoDevice(); }
		public static CUResult cuGLUnmapBufferObjectAsync(uint buffer, CUstream stream) { throw CUDA.NoDevice(); }
		public static CUResult cuGraphicsGLRegisterBuffer(ref CUGraphicsResource resource, uint buffer, CUGraphicsRegisterFlags flags) { throw CUDA.NoDevice(); }
		public static CUResult cuGraphicsGLRegisterImage(ref CUGraphicsResource resource, uint image, uint target, CUGraphicsRegisterFlags flags) { throw CUDA.NoDevice(); }
	}
}
