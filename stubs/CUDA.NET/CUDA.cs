// Stand-in for CUDA.NET (GASS.CUDA.CUDA, the object-oriented driver wrapper): no CUDA device on this machine.
// Create and Init fail with a CUDAException carrying CUResult.ErrorNoDevice, so no instance ever exists;
// every call that would need a device throws the same exception.
using System;
using GASS.CUDA.Types;
using GASS.Types;

namespace GASS.CUDA
{
	/// <summary>Stream creation flags (CUstream_flags).</summary>
	public enum StreamFlags
	{
		Default = 0,
	}

	/// <summary>The driver wrapper: one instance per CUDA context owner.</summary>
	public class CUDA : IDisposable
	{
		private CUDA() { }

		internal static CUDAException NoDevice() { return new CUDAException(CUResult.ErrorNoDevice); }

		/// <summary>Creates the wrapper (and initialises the driver when init is set): fails, no device.</summary>
		public static CUDA Create(bool init, InitializationFlags flags) { throw NoDevice(); }

		public void Init(InitializationFlags flags) { throw NoDevice(); }
		public void Dispose() { }

		/// <summary>Number of CUDA devices: none on this machine.</summary>
		public int GetDeviceCount() { return 0; }
		/// <summary>Devices found by the driver: none.</summary>
		public Device[] Devices { get { return new Device[0]; } }
		/// <summary>Driver version; 0.0 when no driver is installed (as cuDriverGetVersion reports).</summary>
		public Version Version { get { return CUDADriver.Version; } }

		public CUResult LastError { get; set; }
		public bool UseRuntimeExceptions { get; set; }
		public Device CurrentDevice { get { throw NoDevice(); } set { throw NoDevice(); } }
		public CUcontext CurrentContext { get { throw NoDevice(); } }
		public SizeT FreeMemory { get { throw NoDevice(); } }
		public SizeT TotalMemory { get { throw NoDevice(); } }

		public string GetDeviceName(int ordinal) { throw NoDevice(); }
		public int GetDeviceAttribute(CUDeviceAttribute attrib) { throw NoDevice(); }
		public int GetDeviceAttribute(CUDeviceAttribute attrib, CUdevice device) { throw NoDevice(); }
		public bool DeviceCanAccessPeer(CUdevice device, CUdevice peerDevice) { throw NoDevice(); }
		public void EnablePeerAccess(CUcontext peerContext) { throw NoDevice(); }

		public CUcontext CreateContext(int ordinal) { throw NoDevice(); }
		public void CreateGLContext(out CUcontext ctx, int ordinal) { throw NoDevice(); }
		public void DestroyContext(CUcontext ctx) { throw NoDevice(); }
		public void SetCurrentContext(CUcontext ctx) { throw NoDevice(); }
		public void PushCurrentContext(CUcontext ctx) { throw NoDevice(); }
		public CUcontext PopCurrentContext() { throw NoDevice(); }
		public void SynchronizeContext() { throw NoDevice(); }

		public CUmodule LoadModule(byte[] image) { throw NoDevice(); }
		public void UnloadModule(CUmodule module) { throw NoDevice(); }
		public CUfunction GetModuleFunction(CUmodule module, string name) { throw NoDevice(); }
		public CUdeviceptr GetModuleGlobal(CUmodule module, string name) { throw NoDevice(); }
		public CUtexref GetModuleTexture(CUmodule module, string name) { throw NoDevice(); }
		public CUsurfref GetModuleSurface(CUmodule module, string name) { throw NoDevice(); }
		public int GetFunctionAttribute(CUfunction function, CUFunctionAttribute attrib) { throw NoDevice(); }
		public void SetFunctionAttribute(CUfunction function, CUFunctionAttribute attrib, int value) { throw NoDevice(); }
		public void SetFunctionCacheConfig(CUfunction function, cudaFuncCache config) { throw NoDevice(); }

		public CUdeviceptr Allocate(SizeT bytes) { throw NoDevice(); }
		public void Free(CUdeviceptr ptr) { throw NoDevice(); }
		public IntPtr HostAllocate(SizeT bytes, uint flags) { throw NoDevice(); }
		public void FreeHost(IntPtr ptr) { throw NoDevice(); }
		public CUdeviceptr GetHostDevicePointer(IntPtr hostPtr, uint flags) { throw NoDevice(); }
		public void ZeroDeviceMemory(CUdeviceptr ptr, byte value, SizeT bytes) { throw NoDevice(); }
		public void ZeroDeviceMemoryAsync(CUdeviceptr ptr, byte value, SizeT bytes, CUstream stream) { throw NoDevice(); }

		public void CopyHostToDevice(CUdeviceptr dst, IntPtr src, SizeT bytes) { throw NoDevice(); }
		public void CopyHostToDevice<T>(CUdeviceptr dst, T[] src) { throw NoDevice(); }
		public void CopyHostToDeviceAsync(CUdeviceptr dst, IntPtr src, SizeT bytes, CUstream stream) { throw NoDevice(); }
		public void CopyDeviceToHost(CUdeviceptr src, IntPtr dst, SizeT bytes) { throw NoDevice(); }
		public void CopyDeviceToHost<T>(CUdeviceptr src, T[] dst) { throw NoDevice(); }
		public void CopyDeviceToHostAsync(CUdeviceptr src, IntPtr dst, SizeT bytes, CUstream stream) { throw NoDevice(); }
		public void CopyDeviceToDevice(CUdeviceptr src, CUdeviceptr dst, SizeT bytes) { throw NoDevice(); }
		public void CopyDeviceToDeviceAsync(CUdeviceptr src, CUdeviceptr dst, SizeT bytes, CUstream stream) { throw NoDevice(); }
		public void CopyPeerToPeer(CUdeviceptr src, CUcontext srcContext, CUdeviceptr dst, CUcontext dstContext, SizeT bytes) { throw NoDevice(); }
		public void CopyPeerToPeerAsync(CUdeviceptr src, CUcontext srcContext, CUdeviceptr dst, CUcontext dstContext, SizeT bytes, CUstream stream) { throw NoDevice(); }
		public void CopyHostToArray(CUarray dst, SizeT offset, IntPtr src, SizeT bytes) { throw NoDevice(); }
		public void CopyHostToArrayAsync(CUarray dst, SizeT offset, IntPtr src, SizeT bytes, CUstream stream) { throw NoDevice(); }
		public void CopyArrayToHost(IntPtr dst, CUarray src, SizeT offset, SizeT bytes) { throw NoDevice(); }
		public void CopyArrayToHostAsync(CUarray src, IntPtr dst, SizeT offset, SizeT bytes, CUstream stream) { throw NoDevice(); }
		public void CopyDeviceToArray(CUdeviceptr src, CUarray dst, SizeT offset, SizeT bytes) { throw NoDevice(); }
		public void CopyArrayToDevice(CUarray src, CUdeviceptr dst, SizeT offset, SizeT bytes) { throw NoDevice(); }
		public void CopyArrayToArray(CUarray src, SizeT srcOffset, CUarray dst, SizeT dstOffset, SizeT bytes) { throw NoDevice(); }
		public void Copy2D(CUDAMemCpy2D desc) { throw NoDevice(); }
		public void Copy2DAsync(CUDAMemCpy2D desc, CUstream stream) { throw NoDevice(); }
		public void Copy2DUnaligned(CUDAMemCpy2D desc) { throw NoDevice(); }
		public void Copy3D(CUDAMemCpy3D desc) { throw NoDevice(); }
		public void Copy3DAsync(CUDAMemCpy3D desc, CUstream stream) { throw NoDevice(); }

		public CUarray CreateArray(CUDAArray3DDescriptor desc) { throw NoDevice(); }
		public CUarray CreateArray(CUArrayFormat format, uint width, uint height, cudaCreateArrayFlags flags) { throw NoDevice(); }
		public CUarray CreateArray(CUArrayFormat format, uint width, uint height, uint depth, cudaCreateArrayFlags flags) { throw NoDevice(); }
		public void DestroyArray(CUarray array) { throw NoDevice(); }
		public CUDAArrayDescriptor GetArrayDescriptor(CUarray array) { throw NoDevice(); }
		public CUDAArray3DDescriptor GetArray3DDescriptor(CUarray array) { throw NoDevice(); }
		public void SetTextureArray(CUtexref texref, CUarray array) { throw NoDevice(); }
		public void SetTextureFormat(CUtexref texref, CUArrayFormat format, int numChannels) { throw NoDevice(); }
		public void SetTextureAddressMode(CUtexref texref, int dim, CUAddressMode mode) { throw NoDevice(); }
		public void SetTextureFilterMode(CUtexref texref, CUFilterMode mode) { throw NoDevice(); }
		public void SetTextureFlags(CUtexref texref, uint flags) { throw NoDevice(); }
		public void SetSurfaceArray(CUsurfref surfref, CUarray array) { throw NoDevice(); }

		public CUstream CreateStream() { throw NoDevice(); }
		public CUstream CreateStream(StreamFlags flags) { throw NoDevice(); }
		public void DestroyStream(CUstream stream) { throw NoDevice(); }
		public void SynchronizeStream(CUstream stream) { throw NoDevice(); }
		public CUResult StreamQuery(CUstream stream) { throw NoDevice(); }
		public void StreamWaitEvent(CUstream stream, CUevent evt) { throw NoDevice(); }
		public bool AddStreamCallback(CUstream stream, CUstreamCallback callback, IntPtr userData, uint flags) { throw NoDevice(); }

		public CUevent CreateEvent() { throw NoDevice(); }
		public CUevent CreateEvent(CUEventFlags flags) { throw NoDevice(); }
		public void DestroyEvent(CUevent evt) { throw NoDevice(); }
		public void RecordEvent(CUevent evt) { throw NoDevice(); }
		public void RecordEvent(CUevent evt, CUstream stream) { throw NoDevice(); }
		public void SynchronizeEvent(CUevent evt) { throw NoDevice(); }
		public float ElapsedTime(CUevent start, CUevent end) { throw NoDevice(); }
	}

	/// <summary>Callback run by a stream when the work queued before it completes.</summary>
	public delegate void CUstreamCallback(CUstream stream, CUResult status, IntPtr userData);

	/// <summary>A failed driver call, with its result code.</summary>
	public class CUDAException : Exception
	{
		public CUDAException(CUResult error) : base("CUDA error: " + error) { CUDAError = error; }
		public CUDAException(cudaError error) : base("CUDA runtime error: " + error) { CUDAError = (CUResult)(int)error; }

		public CUResult CUDAError { get; private set; }
	}
}

namespace GASS.CUDA.Types
{
	/// <summary>2-D array descriptor (CUDA_ARRAY_DESCRIPTOR).</summary>
	public struct CUDAArrayDescriptor
	{
		public SizeT Width, Height;
		public CUArrayFormat Format;
		public uint NumChannels;
	}

	/// <summary>A device found by the driver (never created here: the driver finds none).</summary>
	public class Device
	{
		private Device() { }

		public string Name { get; private set; }
		public int Ordinal { get; private set; }
		public CUdevice Handle { get; private set; }
		public Version ComputeCapability { get; private set; }
		public SizeT TotalMemory { get; private set; }
		public DeviceProperties Properties { get; private set; }
	}

	/// <summary>Device properties (CUdevprop).</summary>
	public class DeviceProperties
	{
		public int MaxThreadsPerBlock { get; set; }
		public int[] MaxThreadsDim { get; set; }
		public int[] MaxGridSize { get; set; }
		public int SharedMemoryPerBlock { get; set; }
		public int TotalConstantMemory { get; set; }
		public int SIMDWidth { get; set; }
		public int RegistersPerBlock { get; set; }
	}
}
