/*
 * Describes one OpenCL device as an IComputationUnit. The constructor reads platform and device
 * properties once through ClMgr into readonly fields, then classifies the vendor target and the
 * Intel subtarget from the platform and device names. CreateCommandQueue matches the requested
 * queue flags against what the device supports and must run before CommandQueue is used or Dispose
 * releases the queue. QueryProperty, the block and grid size calculators and CalculateOccupancy
 * answer scheduling questions from those cached fields plus fixed register, warp and block limits.
 * The NVIDIA occupancy estimate also asks the ClComputeKernel for its register count and warp
 * size.
 */
using System;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine;
using Quasar.HyperionEngine.Devices;
using OpenCL.Net;
using Math = System.Math;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
	internal sealed class ClComputationUnit : IComputationUnit, IDisposable
	{
		public readonly ClDevice device;
		public readonly string platformName;
		public readonly string platformProfile;
		public readonly string platformExtensions;

		/// <summary>
		/// Set only for Intel platforms; on any other platform it keeps the enum's default value.
		/// </summary>
		public readonly PlatformSubTargets subTarget;

		// OpenCL.Net.Device info:
		public readonly global::OpenCL.Net.Device openclDevice;
		public readonly int index;
		public readonly string openCLVersion;
		public readonly long memBaseAddrAlign; // device alignment size in bytes
		public readonly long globalMemSize; // device memory size in bytes
		public readonly long maxClockFrequency; // device clock frequency in MHz.
		public readonly long maxMemAllocSize; // maximum size of memory object allocation
		public readonly int maxWorkitemDimension; // max number of dimensions that specify the global and local work-item IDs.
		public readonly long localMemSize;  // size in bytes of local memory arena.
		public readonly int maxComputeUnits;  // maximum number of parallel compute units on a device
		public readonly DeviceCapabilities executionCapabilities;  // device execution capabilities
		public readonly DeviceType deviceType;  // The OpenCL device type
		public readonly CommandQueueProperties commandQueueProperties;  // command queue properties
		/// <summary>
		/// Read from the device's maximum work-group size and reported as the grid limit for every
		/// dimension.
		/// </summary>
		private readonly int maxGridSize;
		/// <summary>
		/// The device's three per-dimension maximum work-item sizes, in the order OpenCL reports
		/// them.
		/// </summary>
		private readonly IntPtr[] maxBlockSize;
		/// <summary>
		/// Unset until CreateCommandQueue assigns it.
		/// </summary>
		private global::OpenCL.Net.CommandQueue commandQueue;

		/// <summary>
		/// Device pointer size in bytes, e.g. 64 address bits give 8.
		/// </summary>
		internal readonly int ptrSize;

		public ClComputationUnit(ClDevice device, global::OpenCL.Net.Device openclDevice, int index)
		{
			this.device = device;
			this.index = index;
			// openclDevice must be assigned before the GetDeviceProperty helpers below, because
			// each of them queries through this field.
			this.openclDevice = openclDevice;

			ErrorCode error;
			// The platform handle is read from the device so that its name can be fetched; each
			// ClMgr.VerifyErrorCode call checks the error code of the query just before it.
			using (InfoBuffer buf = Cl.GetDeviceInfo(openclDevice, DeviceInfo.Platform, out error)) {
				ClMgr.VerifyErrorCode(error);
				global::OpenCL.Net.Platform platform = buf.CastTo<global::OpenCL.Net.Platform>();
				using (InfoBuffer buf2 = Cl.GetPlatformInfo(platform, PlatformInfo.Name, out error)) {
					ClMgr.VerifyErrorCode(error);
					this.platformName = buf2.ToString();
				}

				// The device name must be read here, because the Intel subtarget checks further
				// down depend on it.
				this.name = GetDeviceProperty(DeviceInfo.Name);
				this.platformProfile = GetDeviceProperty(DeviceInfo.Profile);
				this.platformExtensions = GetDeviceProperty(DeviceInfo.Extensions);

				this.memBaseAddrAlign = GetDeviceProperty<long>(DeviceInfo.MemBaseAddrAlign);
				this.globalMemSize = GetDeviceProperty<long>(DeviceInfo.GlobalMemSize);
				this.maxClockFrequency = GetDeviceProperty<long>(DeviceInfo.MaxClockFrequency);
				this.maxMemAllocSize = GetDeviceProperty<long>(DeviceInfo.MaxMemAllocSize);
				this.localMemSize = GetDeviceProperty<long>(DeviceInfo.LocalMemSize);
				this.openCLVersion = GetDeviceProperty(DeviceInfo.Version);
				this.ptrSize = GetDeviceProperty<int>(DeviceInfo.AddressBits) / 8; // in bytes
				this.maxWorkitemDimension = GetDeviceProperty<int>(DeviceInfo.MaxWorkItemDimensions);
				this.executionCapabilities = GetDeviceProperty<DeviceCapabilities>(DeviceInfo.ExecutionCapabilities);
				this.deviceType = GetDeviceProperty<DeviceType>(DeviceInfo.Type);
				this.commandQueueProperties = GetDeviceProperty<CommandQueueProperties>(DeviceInfo.QueueProperties);
				// Exactly three entries are read, and CalculateMaxBlockSize indexes all three
				// directly.
				this.maxBlockSize = GetDeviceProperty<IntPtr>(DeviceInfo.MaxWorkItemSizes, 3);
				this.maxGridSize = GetDeviceProperty<int>(DeviceInfo.MaxWorkGroupSize);
				this.maxComputeUnits = GetDeviceProperty<int>(DeviceInfo.MaxComputeUnits);
			}

			// The substring checks are ordinal and case-sensitive. NVIDIA is tested first, so a
			// name containing both NVIDIA and AMD counts as NVIDIA.
			if (platformName.Contains("NVIDIA")) {
				this.TargetPlatform = PlatformTargets.NVidia_OpenCL;
			} else if (platformName.Contains("AMD")) {
				this.TargetPlatform = PlatformTargets.AMD_OpenCL;
			} else {
				// Let's assume it is an OpenCL device from this point onwards
				this.TargetPlatform = PlatformTargets.OpenCL;
			}

			// This check is independent of TargetPlatform, so an Intel platform keeps the generic
			// OpenCL target and also gets a subtarget from the device name. A name containing
			// Graphics gives IntelGraphics, and a name containing neither Graphics nor Many counts
			// as a CPU.
			if (platformName.Contains("Intel")) {
				if (name.Contains("Graphics")) {
					this.subTarget = PlatformSubTargets.IntelGraphics;
				} else if (name.Contains("Many")) {
					this.subTarget = PlatformSubTargets.IntelXeonPhi;
				} else {
					this.subTarget = PlatformSubTargets.IntelCPU;
				}
			}
		}

		private T GetDeviceProperty<T>(global::OpenCL.Net.DeviceInfo info) where T : struct
		{
			return ClMgr.GetDeviceProperty<T>(openclDevice, info);
		}

		private T[] GetDeviceProperty<T>(global::OpenCL.Net.DeviceInfo info, int length) where T : struct
		{
			return ClMgr.GetDeviceProperty<T>(openclDevice, info, length);
		}

		private string GetDeviceProperty(global::OpenCL.Net.DeviceInfo info)
		{
			return ClMgr.GetDeviceProperty(openclDevice, info);
		}

		/// <summary>
		/// Both flags come from the execution capabilities read in the constructor; HasFlag is true
		/// only when every bit of the tested flag is set.
		/// </summary>
		public bool SupportsKernelFunctionCalls
		{
			get { return executionCapabilities.HasFlag(DeviceCapabilities.Kernel); }
		}

		public bool SupportsDeviceFunctionCalls
		{
			get { return executionCapabilities.HasFlag(DeviceCapabilities.Native); }
		}

		/// <summary>
		/// Turns runtime settings into queue properties and compares them with what the device
		/// reports. An unsupported out-of-order request is silently dropped, while an unsupported
		/// profiling request throws NotSupportedException. For example, a device that supports only
		/// profiling, asked for both, gets a queue with profiling alone.
		/// </summary>
		public void CreateCommandQueue(Context context, RuntimeSettings runtimeSettings)
		{
			ErrorCode error;
			CommandQueueProperties props = 0;
			if (runtimeSettings.EnableConcurrentKernelExecution) props |= CommandQueueProperties.OutOfOrderExecModeEnable;
			if (runtimeSettings.EnableProfiling) props |= CommandQueueProperties.ProfilingEnable;

			if ((props & commandQueueProperties) != props) {
				// diff holds the requested bits that the device lacks.
				var diff = props & (~commandQueueProperties);
				if ((diff & CommandQueueProperties.OutOfOrderExecModeEnable) > 0) {
					props &= ~CommandQueueProperties.OutOfOrderExecModeEnable;
				}
				if ((diff & CommandQueueProperties.ProfilingEnable) > 0) {
					throw new NotSupportedException(string.Format("clCreateCommandQueue: profiling is not supported by the device: '{0}'!", name));
				}
			}
			commandQueue = global::OpenCL.Net.Cl.CreateCommandQueue(context, openclDevice, props, out error);
			ClMgr.VerifyErrorCode(error);
		}

		public global::OpenCL.Net.CommandQueue CommandQueue
		{
			get { return commandQueue; }
		}


		#region IComputationUnit implementation

		public IComputationDevice Device { get { return device; } }

		private readonly string name;
		public string Name { get { return name; } }

		public PlatformTargets TargetPlatform { get; private set; }

		/// <summary>
		/// args must be a PropertyVal of the matching value type (UnitCapabilities, UnitTypes or
		/// int), otherwise the cast throws InvalidCastException. Unlisted properties return false
		/// without touching args.
		/// </summary>
		public bool QueryProperty(UnitProperties property, QueryPropertyArgs args)
		{
			if (property == UnitProperties.Capabilities) {
				var caps = new UnitCapabilities();
				// A device type other than CPU, GPU or Accelerator leaves caps.deviceType at its
				// default.
				switch (deviceType) {
                    case global::OpenCL.Net.DeviceType.Cpu: caps.deviceType = UnitTypes.CPU; break;
                    case global::OpenCL.Net.DeviceType.Gpu: caps.deviceType = UnitTypes.GPU; break;
                    case global::OpenCL.Net.DeviceType.Accelerator: caps.deviceType = UnitTypes.Accelerator; break;
				}

				caps.globalMemoryBytes = globalMemSize;
				caps.maxClockFrequency = maxClockFrequency;
				// The driver name is the device name queried again; like the version and vendor
				// strings, it is fetched on every call.
				caps.driverName = GetDeviceProperty(global::OpenCL.Net.DeviceInfo.Name);
				caps.driverVersion = GetDeviceProperty(global::OpenCL.Net.DeviceInfo.DriverVersion);
				caps.vendorName = GetDeviceProperty(global::OpenCL.Net.DeviceInfo.Vendor);
                caps.ptrSizeBytes = this.ptrSize;
				caps.numParallelProcessors = maxComputeUnits;
				// The maximum work-group size is repeated as the limit for all three grid
				// dimensions.
				caps.maxGridSize = new int[] { maxGridSize, maxGridSize, maxGridSize };
				caps.maxDimensions = maxWorkitemDimension;
				caps.maxBlockSize = CoreUtils.Map(this.maxBlockSize, x => x.ToInt32());
				caps.supportsHardwareImages = GetDeviceProperty<bool>(global::OpenCL.Net.DeviceInfo.ImageSupport);
				caps.unifiedHostMemory = GetDeviceProperty<bool>(global::OpenCL.Net.DeviceInfo.HostUnifiedMemory);
				caps.supportsDeviceFunctions = (executionCapabilities & global::OpenCL.Net.DeviceCapabilities.Native) > 0;
				// Threads per block is taken from the maximum work-item size of the first
				// dimension.
				caps.maxThreadsPerBlock = caps.maxBlockSize[0];
				// Warp size is 32 when TargetPlatform shares any bit with PlatformTargets.NVidia
				// and 1 otherwise, so the fixed 1536 warps per processor become 48 or stay 1536.
				caps.warpSize = (TargetPlatform & PlatformTargets.NVidia) > 0 ? 32 : 1;
				caps.maxWarpsPerStreamingProcessor = this.maxWarpsPerStreamingProcessor / caps.warpSize;
				caps.maxRegistersPerBlock = this.maxRegistersPerBlock;
				// The local memory size is narrowed to int for the shared-memory limit.
				caps.maxSharedMemoryPerBlock = (int)this.localMemSize;
				caps.maxBlocksPerStreamingProcessor = this.maxBlocksPerStreamingProcessor;
				((PropertyVal<UnitCapabilities>)args).val = caps;
				return true;
			} else if (property == UnitProperties.UnitType) {
				// For an unlisted device type, val is left unchanged.
				switch (deviceType) {
                    case global::OpenCL.Net.DeviceType.Cpu: ((PropertyVal<UnitTypes>)args).val = UnitTypes.CPU; break;
                    case global::OpenCL.Net.DeviceType.Gpu: ((PropertyVal<UnitTypes>)args).val = UnitTypes.GPU; break;
                    case global::OpenCL.Net.DeviceType.Accelerator: ((PropertyVal<UnitTypes>)args).val = UnitTypes.Accelerator; break;
				}
				// Capabilities, UnitType and NumStreamingProcessors return true.
				return true;
			} else if (property == UnitProperties.NumStreamingProcessors) {
				((PropertyVal<int>)args).val = maxComputeUnits;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Fixed at 1024 for every device rather than read from the device.
		/// </summary>
		public int MaxThreadsPerBlock { get { return 1024; } }
		/// <summary>
		/// Reorders the device's three work-item limits. Fewer than 3 kernel dimensions swaps the
		/// first two; 3 or more reverses all three. With limits {1024, 512, 64}, a 2-D kernel gets
		/// {512, 1024, 64} and a 3-D kernel gets {64, 512, 1024}.
		/// </summary>
		public int[] CalculateMaxBlockSize(int kernelDims)
		{
			if (kernelDims < 3)
				return new int[] { maxBlockSize[1].ToInt32(), maxBlockSize[0].ToInt32(), maxBlockSize[2].ToInt32() };
			else
				return new int[] { maxBlockSize[2].ToInt32(), maxBlockSize[1].ToInt32(), maxBlockSize[0].ToInt32() };
		}

		/// <summary>
		/// kernelDims is not used; every dimension gets the device's maximum work-group size.
		/// </summary>
		public int[] CalculateMaxGridSize(int kernelDims)
		{
			return new int[] { maxGridSize, maxGridSize, maxGridSize };
		}

		public System.Collections.Generic.IEnumerable<IExecutionStream> Streams
		{
			get {
				// Lazily filters the device context's streams by reference equality on Unit, so
				// the result reflects the streams present at the time it is enumerated.
				return device.DeviceContext.Streams.Where(s => s.Unit == this);
			}
		}
		/// <summary>
		/// Fixed limits that are not read from the device; they feed QueryProperty's capabilities
		/// and the NVIDIA occupancy estimate.
		/// </summary>
		int maxRegistersPerBlock = 65536;
		int maxWarpsPerStreamingProcessor = 1536;
		int maxBlocksPerStreamingProcessor = 8;

		/// <summary>
		/// Estimates occupancy in percent, and blocks per streaming processor, from the warp count,
		/// registers and shared memory. For example, 256 threads with warp size 32, the kernel's 63
		/// registers and 16 compute units give numWarps = 8 and maxWarpsPerSM = 1536 / 32 = 48. The
		/// register limit is then 65536 / (63 * 8 * 32) = 4 blocks per processor.
		/// </summary>
		private void NV_CalculateOccupancy(ClComputeKernel kernel, int? sharedMemSize, int numThreads, int maxBlocksLaunchDims, out float occupancy, out int maxBlocksPerSM)
		{
			int sharedMemPerBlock = (int)localMemSize;
			// A missing shared-memory request counts as 0, and both shared-memory limits below
			// test for 0 before dividing by it.
			int requestedSharedMemPerBlock = sharedMemSize.HasValue ? sharedMemSize.Value : 0;
			int numRegisters = kernel.GetNumRegisters(this);
			int warpSize = kernel.GetWarpSize(this);
			// Rounds the thread count up to whole warps. numThreads must be positive: 0 warps
			// makes the division by numWarps in maxBlocksPerSM_WarpLimit throw
			// DivideByZeroException.
			int numWarps = (numThreads + warpSize - 1) / warpSize;
			int numRegistersPerWarp = Math2.Ceiling(numRegisters * warpSize, 256) * numWarps;


			int maxWarpsPerSM = maxWarpsPerStreamingProcessor / warpSize;
			int maxBlocksPerSM_WarpLimit = Math.Max(1, maxRegistersPerBlock / (numRegistersPerWarp / numWarps));
			int maxBlocksPerSM_SharedMemLimit = (requestedSharedMemPerBlock == 0) ? numWarps : (sharedMemPerBlock / requestedSharedMemPerBlock) * numWarps;

			// first calculate the occupancy at the block level
			int allocatedWarpsPerBlock = Math2.Ceiling(Math2.Min(maxWarpsPerSM, maxBlocksPerSM_WarpLimit, maxBlocksPerSM_SharedMemLimit, numWarps), 4);
			int maxWarpsPerSM_Limit = (maxWarpsPerSM / allocatedWarpsPerBlock);
			int maxBlocksPerSM_RegisterLimit = maxRegistersPerBlock / (numRegisters * numWarps * warpSize);
			int maxBlocksPerSM_WarpLimit2 = (requestedSharedMemPerBlock == 0) ? maxWarpsPerSM_Limit : (sharedMemPerBlock / requestedSharedMemPerBlock);

			int numStreamingProcessors = maxComputeUnits;
			// Each per-processor limit is scaled by the processor count, then the minimum is taken
			// together with the blocks the launch itself needs, maxBlocksLaunchDims.
			int actualBlocksPerSM = Math2.Min(maxWarpsPerSM_Limit * numStreamingProcessors, maxBlocksPerSM_RegisterLimit * numStreamingProcessors,
												  maxBlocksPerSM_WarpLimit2 * numStreamingProcessors, maxBlocksPerStreamingProcessor * numStreamingProcessors, maxBlocksLaunchDims);

			// we also need to check the max number of blocks per sm that this kernel launch will require
			maxBlocksPerSM = (actualBlocksPerSM + numStreamingProcessors - 1) / numStreamingProcessors;

			// Occupancy is the warps allocated across all resident blocks, as a percentage of the
			// device-wide capacity of maxWarpsPerSM times the processor count. maxBlocksPerSM, set
			// just above, is a ceiling division: 64 blocks over 16 processors gives 4, and 65
			// gives 5.
			occupancy = ((allocatedWarpsPerBlock * actualBlocksPerSM * 100f) / (maxWarpsPerSM * (float)numStreamingProcessors));
		}

		public void CalculateOccupancy(IComputeKernel kernel, int? sharedMemSize, int numThreads, int maxBlocksLaunchDims, out float occupancy, out int maxBlocksPerSM)
		{
			// This is a direct cast, so a kernel that is not a ClComputeKernel throws
			// InvalidCastException.
			ClComputeKernel ck = (ClComputeKernel)kernel;
			// Only the exact NVidia_OpenCL target uses the estimate; every other target reports
			// 100 percent with one block per processor.
			switch (TargetPlatform) {
				case PlatformTargets.NVidia_OpenCL: NV_CalculateOccupancy(ck, sharedMemSize, numThreads, maxBlocksLaunchDims,
																 out occupancy, out maxBlocksPerSM); break;
                default:
				{
					occupancy = 100f;
					maxBlocksPerSM = 1;
					break;
				}
			}
		}
		#endregion

		public void Dispose()
		{
			// Releases the queue created by CreateCommandQueue; ClMgr.VerifyErrorCode reports a
			// failed release.
			var err = global::OpenCL.Net.Cl.ReleaseCommandQueue(commandQueue);
			ClMgr.VerifyErrorCode(err);
		}
	}
}
