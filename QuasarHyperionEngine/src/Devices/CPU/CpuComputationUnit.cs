using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.CPU;

namespace Quasar.HyperionEngine.Devices.CPU
{
	internal sealed class CpuComputationUnit : IComputationUnit
	{
		private CpuDevice device;
		private string name;
		private int[] maxGridSize;
		private int[] maxBlockSize;

		public CpuComputationUnit(CpuDevice device, string name)
		{
			this.device = device;
			this.name = name;
			// Grid and block limits are the same for every kernel dimension count; the Calculate
			// methods return these shared arrays, so callers must not modify them.
			maxGridSize = new[]
			{
				int.MaxValue,
				int.MaxValue,
				int.MaxValue
			};
			maxBlockSize = new[]
			{
				65535,
				65535,
				65535
			};
		}

		#region IComputationUnit Members

		public IComputationDevice Device
		{
			get { return device; }
		}

		public string Name
		{
			get { return name; }
		}

		public PlatformTargets TargetPlatform
		{
			get { return PlatformTargets.CPU; }
		}

		/// <summary>
		/// Returns true only for Capabilities and UnitType; args must be the PropertyVal of the
		/// matching type or the cast throws.
		/// </summary>
		bool IComputationUnit.QueryProperty(UnitProperties property, QueryPropertyArgs args)
		{
			if (property == UnitProperties.Capabilities)
			{
				((PropertyVal<UnitCapabilities>) args).val = new UnitCapabilities
				{
					deviceType = UnitTypes.CPU,
					globalMemoryBytes = CpuMgr.GetTotalSystemMemory(),
					maxClockFrequency = CpuMgr.GetMaxClockFrequency(),
					driverName = "Quasar Hyperion CPU interface",
					driverVersion = "1.0",
					vendorName = CpuMgr.GetCPUVendor(),
					ptrSizeBytes = IntPtr.Size,

					maxDimensions = 3,
					numParallelProcessors = Environment.ProcessorCount,
					maxGridSize = maxGridSize,
					maxBlockSize = maxBlockSize,
					supportsHardwareImages = false,
					unifiedHostMemory = true,

					supportsDeviceFunctions = true,

					maxThreadsPerBlock = Environment.ProcessorCount,

					warpSize = 1,
					maxWarpsPerStreamingProcessor = 1,
					maxRegistersPerBlock = 1,
					maxSharedMemoryPerBlock = 65536,
					maxBlocksPerStreamingProcessor = 1
				};
				return true;
			}
			else if (property == UnitProperties.UnitType)
			{
				((PropertyVal<UnitTypes>)args).val = UnitTypes.CPU;
				return true;
			}
			return false;
		}

		public int MaxThreadsPerBlock
		{
			get { return Environment.ProcessorCount; }
		}

		public int[] CalculateMaxGridSize(int kernelDims)
		{
			return maxGridSize;
		}

		public int[] CalculateMaxBlockSize(int kernelDims)
		{
			return maxBlockSize;
		}

		public void CalculateOccupancy(IComputeKernel kernel, int? sharedMemSize, int numThreads, int maxBlocksLaunchDims, out float occupancy,
			out int maxBlocksPerSM)
		{
			// Occupancy is reported as a flat 100 with one block per processor, whatever kernel,
			// shared memory or thread count is given.
			occupancy = 100;
			maxBlocksPerSM = 1;
		}

		public IEnumerable<IExecutionStream> Streams
		{
			// Streams come from the owning device's context, so all units of a device share them.
			get { return device.DeviceContext.Streams; }
		}

		#endregion

	}
}
