/*
 * Picks the compute unit, or one of several kernel variants, on which a kernel or a kernel-less
 * operation runs. The constructor splits the engine's units into a CPU group and a GPU group and
 * ORs each group's platform bits. Every selection method then ANDs the requested target bits with
 * these two masks: a single matching side is used directly, and when both match, the scheduling
 * mode or a heuristic decides. The heuristic uses an element-count threshold, a complexity level
 * and estimated transfer bytes. SetParameters changes the mode and GPU preference that later calls
 * read.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Quasar.Computations;

using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.Devices.CPU;
using Quasar.HyperionEngine.Devices.OpenCL;
using Quasar.HyperionEngine.DataStructures;

namespace Quasar.HyperionEngine.LoadBalancer
{
	/// <summary>
	/// Simple load balancer that distributes work equally among all available compute units.
	/// </summary>
	internal sealed class SimpleLoadBalancer : ILoadBalancer
	{
		/// <summary>
		/// Supplies devices and runtime settings in the constructor, and the kernel lookup used
		/// after a unit has been chosen.
		/// </summary>
		readonly ComputationEngine engine;

		/// <summary>
		/// All units of all engine devices, flattened in device order; unitCaps is indexed in
		/// parallel with this array.
		/// </summary>
		public IComputationUnit[] computeUnits;

		UnitCapabilities[] unitCaps;

		double[] unitPreference;

		/// <summary>
		/// Units whose capability type is CPU and that are CpuComputationUnit instances;
		/// SelectCPUUnit returns the first one.
		/// </summary>
		public readonly IComputationUnit[] cpuUnits;

		/// <summary>
		/// GPU and Accelerator units, plus CPU-typed units that are not CpuComputationUnit
		/// instances.
		/// </summary>
		public readonly IComputationUnit[] gpuUnits;

		Quasar.Computations.Runtime.GPUSchedulingMode gpuSchedulingMode;
		
		/// <summary>
		/// OR of the TargetPlatform bits of cpuUnits; together with gpuPlatforms it decides which
		/// side a target mask allows.
		/// </summary>
		readonly PlatformTargets cpuPlatforms;

		readonly PlatformTargets gpuPlatforms;

		readonly bool multiGPU;

		/// <summary>
		/// Starts as auto; the cpu and gpu modes only matter when the requested targets intersect
		/// both platform masks.
		/// </summary>
		SchedulingModes schedulingMode;

		/// <summary>
		/// Set through SetParameters; null means SelectGPUUnit uses the first GPU unit.
		/// </summary>
		int? preferredGPUUnit;

		readonly bool concurrentKernelExecution;

		/// <summary>
		/// If dimensions times complexity measure product (tcm = <i>dims * comp</i>) is below the threshold <i>theta</i>, the 
		/// operation will executed on the CPU by default (unless native implementation is absent).
		/// </summary>
		readonly int dimensionsThreshold;

		/// <summary>
		/// Set when a ClComputationUnit has the IntelXeonPhi sub-target; it then sends work below
		/// dimensionsThreshold to the CPU before transfer costs are compared.
		/// </summary>
		readonly bool xeonPhiMode;

		/// <summary>
		/// Bytes per native scalar, for example 4 for Single; MemoryTransferCostHeuristically
		/// multiplies element counts by it.
		/// </summary>
		readonly int scalarSize;

		public SimpleLoadBalancer(ComputationEngine engine)
		{
			this.engine = engine;
			this.gpuSchedulingMode = engine.RuntimeSettings.GPUSchedulingMode;
			this.schedulingMode = SchedulingModes.auto;
			this.concurrentKernelExecution = engine.RuntimeSettings.EnableConcurrentKernelExecution;
			this.scalarSize = Marshal.SizeOf(engine.RuntimeSettings.TypeEnvironment.NativeScalarType);

			/* Enumerate devices and their computing units; prepare unit ID -> device,unit resolver arrays */
			computeUnits = engine.Devices.SelectMany(device => device.Units).ToArray();

			var cpuUnits = new List<IComputationUnit>();
			var gpuUnits = new List<IComputationUnit>();

			unitCaps = new UnitCapabilities[computeUnits.Length];
			unitPreference = new double[computeUnits.Length];

			cpuPlatforms = PlatformTargets.None;
			gpuPlatforms = PlatformTargets.None;

			// Queries each unit's capabilities and files the unit, with its platform bits, into
			// the CPU or GPU group by device type.
			for (int i = 0; i < computeUnits.Length; i++){
				var ucaps = new PropertyVal<UnitCapabilities>();
				computeUnits[i].QueryProperty(UnitProperties.Capabilities, ucaps);
				unitCaps[i] = (UnitCapabilities)ucaps;

				if (computeUnits[i].Name.ToUpper().Contains("GEFORCE GTX")) unitPreference[i] = 4.0;
				else if (computeUnits[i].Name.ToUpper().Contains("INTEL (R) HD GRAPHICS")) unitPreference[i] = 1.5;
				else unitPreference[i] = 1.0;

				switch (ucaps.val.deviceType)
				{
					case UnitTypes.CPU:
						// A CPU-typed unit that is not a CpuComputationUnit joins the GPU group
						// and adds its bits to gpuPlatforms; the inner break ends the case early.
						if(!(computeUnits[i] is CpuComputationUnit))
						{
							gpuUnits.Add(computeUnits[i]);
							gpuPlatforms |= computeUnits[i].TargetPlatform;
							break;
						}
						cpuUnits.Add(computeUnits[i]);
						cpuPlatforms |= computeUnits[i].TargetPlatform;
						break;

					case UnitTypes.GPU:
					case UnitTypes.Accelerator:
						gpuUnits.Add(computeUnits[i]);
						gpuPlatforms |= computeUnits[i].TargetPlatform;
						break;
				}
			}

			this.multiGPU = unitCaps.Count(u => u.deviceType == UnitTypes.GPU || u.deviceType == UnitTypes.Accelerator) > 1;

			// One such unit raises the threshold for the whole balancer, from 64 to 262144.
			if (computeUnits.Any(u => u is ClComputationUnit && ((ClComputationUnit)u).subTarget == PlatformSubTargets.IntelXeonPhi))
			{
				this.dimensionsThreshold = 262144;
				this.xeonPhiMode = true;
			}
			else
				this.dimensionsThreshold = 64;

			this.cpuUnits = cpuUnits.ToArray();
			this.gpuUnits = gpuUnits.ToArray();
		}

		/// <summary>
		/// Use runtime heuristic informations to select the most appropriate compute unit and to control scheduling.
		/// </summary>
		IComputationUnit SelectCPUUnit()
		{
			// No heuristic is applied here, and with no CPU units this indexing throws
			// IndexOutOfRangeException.
			return cpuUnits[0];
		}

		/// <summary>
		/// Use runtime heuristic informations to select the most appropriate compute unit and to control scheduling.
		/// </summary>
		IComputationUnit SelectGPUUnit()
		{
			// A preference wraps around the unit count, so preference 5 with 2 GPU units picks
			// gpuUnits[1].
			if (gpuUnits.Length > 0 && preferredGPUUnit != null)
				return gpuUnits[preferredGPUUnit.Value % gpuUnits.Length];
			return gpuUnits[0];
		}

		#region IBasicLoadBalancer methods

		public void SetParameters(SchedulingParams schedParams)
		{
			this.preferredGPUUnit = schedParams.gpuPreference;
			this.schedulingMode = schedParams.mode;
		}

		public void GetParameters(out SchedulingParams schedParams)
		{
			schedParams = new SchedulingParams
			{
				gpuPreference = this.preferredGPUUnit,
				mode = this.schedulingMode
			};
		}

		public bool GetKernelByPlatform(FunctionDescriptor kernelDescriptor, PlatformTargets targetPlatform,
			out IComputeKernel kernel, out IComputationUnit targetUnit)
		{
			kernel = null;
			targetUnit = null;
			// A descriptor without target bits counts as allowed everywhere, by using the
			// 0x7fffffff mask.
			var destTarget = kernelDescriptor.platformTargets;
			if(destTarget == PlatformTargets.None)
				destTarget = (PlatformTargets) 0x7fffffff;

			if ((destTarget & targetPlatform) == 0)
				return false;
			// After this step destTarget holds only the bits the caller allows, which the GPU and
			// CPU checks below read.
			destTarget &= targetPlatform;

			// search for GPU kernel
			if ((destTarget & gpuPlatforms) > 0)
			{
				targetUnit = SelectGPUUnit();
				// Passes false so that a missing GPU kernel leaves kernel null and the CPU search
				// can still run.
				kernel = engine.FindKernel(targetUnit.Device, kernelDescriptor.declaring_module, kernelDescriptor.symbol_name, false);
			}

			// search for CPU kernel
			if(kernel == null && (destTarget & cpuPlatforms) > 0)
			{
				targetUnit = SelectCPUUnit();
				// Passes true, the last lookup; targetUnit stays set even when the result is null.
				kernel = engine.FindKernel(targetUnit.Device, kernelDescriptor.declaring_module, kernelDescriptor.symbol_name, true);
			}

			return kernel != null;
		}

		#endregion

		/// <summary>
		/// Heuristically estimates the argument memory transfer cost of the operation.
		/// </summary>
		private double MemoryTransferCost(FunctionDescriptor kf, QValue[] args, IComputationUnit targetUnit)
		{
			// Sums the marshal sizes of the arguments after args[0] that are IPinnableObject and
			// report a transfer into the first memory manager's device pool; with four args it
			// examines args[1] to args[3]. kf is not read.
			long transferSizeInBytes = 0;
			int refDeviceMemoryId = targetUnit.Device.GetMemoryManagers()[0].Id;
			var devicePool = new MemoryResourceMgr.DeviceMemoryPool(targetUnit.Device, MemoryPool.Device, refDeviceMemoryId);
			for (int i = 0; i < args.Length - 1; i++)
			{
				var arg = args[i + 1];
				var pinnableObj = arg.value as IPinnableObject;
				if (pinnableObj != null && pinnableObj.IsTransferNeeded(devicePool))
				{
					long dataSize;
					pinnableObj.QueryMarshalSize(refDeviceMemoryId, out dataSize);
					transferSizeInBytes += dataSize;
				}
			}

			return transferSizeInBytes;
		}

		private double MemoryTransferCostHeuristically(FunctionDescriptor kf, QValue[] args, IComputationUnit targetUnit)
		{
			// Estimates without asking the objects: a real matrix needing transfer adds
			// scalarSize*numel, a complex one twice that, for example 2*4*1000 = 8000 bytes for
			// 1000 Single complex elements. Other argument types add nothing, and args[0] is
			// skipped.
			long transferSizeInBytes = 0;
			var devicePool = targetUnit.Device.GetMemoryManagers()[0].DeviceMemoryPool;
			for (int i = 0; i < args.Length - 1; i++)
			{
				var arg = args[i + 1];
				switch (arg.type)
				{
					case QValue.Types.QVT_MATRIX:
						var mat = (HyMatrix)arg.value;
						if (mat.IsTransferNeeded(devicePool))
							transferSizeInBytes += scalarSize * mat.numel;
						break;

					case QValue.Types.QVT_COMPLEXMATRIX:
						var cmat = (HyComplexMatrix)arg.value;
						if (cmat.IsTransferNeeded(devicePool))
							transferSizeInBytes += 2 * scalarSize * cmat.numel;
						break;
				}
			}

			return transferSizeInBytes;
		}

		private double MemoryTransferCostKernelless(QValue[] args, IComputationUnit targetUnit)
		{
			// Same sum as MemoryTransferCost, but over every argument including the first.
			long transferSizeInBytes = 0;
			var devicePool = targetUnit.Device.GetMemoryManagers()[0].DeviceMemoryPool;
			int refDeviceMemoryId = (int)devicePool;
			foreach (var arg in args)
			{
				var pinnableObj = arg.value as IPinnableObject;
				if (pinnableObj != null && pinnableObj.IsTransferNeeded(devicePool))
				{
					long dataSize;
					pinnableObj.QueryMarshalSize(refDeviceMemoryId, out dataSize);
					transferSizeInBytes += dataSize;
				}
			}

			return transferSizeInBytes;
		}

		/// <summary>
		/// Heuristically selects the target compute unit for kernel execution.
		/// </summary>
		public void LoadBalance(FunctionDescriptor kernelDescriptor, 
			int[] dim, 
			int[] blkdim,
			QValue[] args,
			out IComputeKernel kernel,
			out IComputationUnit targetUnit)
		{
			// dims drives the threshold checks; blkdim is only logged.
			int dims = Utils.Product(dim);

			var destTarget = kernelDescriptor.platformTargets;
			if (destTarget == PlatformTargets.None)
				destTarget = (PlatformTargets)0x7fffffff;

			// the user requested only CPU kernel
			if ((destTarget & gpuPlatforms) == 0)
			{
				// The target bits exclude every GPU platform, so the scheduling mode is ignored;
				// the next branch is the mirror case.
				targetUnit = SelectCPUUnit();
			}
			else if((destTarget & cpuPlatforms) == 0)
			{
				targetUnit = SelectGPUUnit();
			}
			else // the user requested any CPU/GPU implementation
			{
				// fallback to alternative scheduling using the scheduling mode specified by the user
				switch (schedulingMode)
				{
					case SchedulingModes.cpu:
						targetUnit = SelectCPUUnit();
						break;
					case SchedulingModes.gpu:
						targetUnit = SelectGPUUnit();
						break;
					default:
						// evaluate the complexity theta-criteria for intra-node scheduling
						if (kernelDescriptor.complexity_level < 8 && dims < dimensionsThreshold)
						{
							// Small, simple work (complexity below 8 and dims under the threshold,
							// such as 16 < 64) stays on the CPU unless its estimated copy exceeds
							// 32 kB: 10000 Single matrix elements give 40000 bytes and go to the
							// GPU.
							IComputationUnit localCpuUnit = SelectCPUUnit();
							double transferCost = MemoryTransferCostHeuristically(kernelDescriptor, args, localCpuUnit);
							// 32 kB copy cost threshold
							if (transferCost <= 32 * 1024)
								targetUnit = localCpuUnit;
							else
								targetUnit = SelectGPUUnit();
						}
							// default heuristic for simple compute units
						else
						{
							// Both measured costs are computed, and the GPU wins unless the CPU is
							// more than 20% cheaper: CPU 100 and GPU 110 bytes give 120 >= 110,
							// GPU; CPU 100 and GPU 130 give the CPU, and zero costs on both give
							// the GPU.
							IComputationUnit gpuUnit = SelectGPUUnit();
							IComputationUnit cpuUnit = SelectCPUUnit();
							double transferCostGPU = MemoryTransferCost(kernelDescriptor, args, gpuUnit);
							double transferCostCPU = MemoryTransferCost(kernelDescriptor, args, cpuUnit);
							if (xeonPhiMode && dims < dimensionsThreshold)
								targetUnit = cpuUnit;
							else if (transferCostCPU * 1.2 >= transferCostGPU)
								targetUnit = gpuUnit;
							else
								targetUnit = cpuUnit;
						}

						break;
				}
			}

			// try to find a kernel for the selected compute uni in this module
			kernel = engine.FindKernel(targetUnit.Device, kernelDescriptor.declaring_module, kernelDescriptor.symbol_name, false);

			// The lookup passed false, so a missing kernel for the chosen device surfaces here as
			// this exception.
			if(kernel == null)
				throw new System.ApplicationException(String.Format("Internal error - scheduler could not find a suitable kernel function ('{0}') " +
					"for device '{1}'. The platform target bits were not set correctly.", 
					kernelDescriptor.name, targetUnit.Name));

			// dim and blkdim each need at least three entries for this log call.
			ComputationEngine.Log(LogMsg.Scheduler, "Scheduler kernel '{0}' module '{1}' dim {2}x{3}x{4} blkdim {5}x{6}x{7} complexity {8} - selected {9}",
			                      kernelDescriptor.symbol_name, kernelDescriptor.declaring_module, dim[0], dim[1], dim[2], 
			                      blkdim[0], blkdim[1], blkdim[2],
			                      kernelDescriptor.complexity_level, targetUnit.Name);
		}

		public void LoadBalanceKernelless(string opName,
			QValue[] args,
			int[] dims,
			PlatformTargets platformTargets,
			out IComputationUnit targetUnit)
		{
			// No complexity level exists for kernel-less operations, so only sdims and the
			// transfer costs decide in auto mode.
			int sdims = Utils.Product(dims);

			if (platformTargets == PlatformTargets.None)
				platformTargets = (PlatformTargets)0x7fffffff;

			// the user requested only CPU kernel
			if ((platformTargets & gpuPlatforms) == 0)
			{
				targetUnit = SelectCPUUnit();
			}
			else if ((platformTargets & cpuPlatforms) == 0)
			{
				targetUnit = SelectGPUUnit();
			}
			else // the user requested any CPU/GPU implementation
			{
				// fallback to alternative scheduling using the scheduling mode specified by the user
				switch (schedulingMode)
				{
					case SchedulingModes.cpu:
						targetUnit = SelectCPUUnit();
						break;
					case SchedulingModes.gpu:
						targetUnit = SelectGPUUnit();
						break;
					default:
						// evaluate the complexity theta-criteria for intra-node scheduling
						{
							// The CPU is chosen only when sdims is under the threshold and its
							// cost is at most 1.2 times the GPU's, for example sdims 10 with CPU
							// 120 and GPU 100 gives the CPU; any sdims at or above the threshold
							// goes to the GPU.
							IComputationUnit gpuUnit = SelectGPUUnit();
							IComputationUnit cpuUnit = SelectCPUUnit();

							double transferCostGPU = MemoryTransferCostKernelless(args, gpuUnit);
							double transferCostCPU = MemoryTransferCostKernelless(args, cpuUnit);

							if(xeonPhiMode && sdims < dimensionsThreshold)
								targetUnit = cpuUnit;
							else if(sdims < dimensionsThreshold && transferCostCPU <= transferCostGPU * 1.2)
								targetUnit = cpuUnit;
							else
								targetUnit = gpuUnit;
						}

						break;
				}
			}

			ComputationEngine.Log(LogMsg.Scheduler, "Scheduler '{0}' dim {1} - selected {2}",
												  opName, sdims, targetUnit.Name);		

		}

		private int FindKernel(QLambdaExpression[] kernelFunctions, PlatformTargets target)
		{
			// Returns the first candidate whose platform bits intersect target, or index 0 when
			// none does, so callers always get a valid index into a non-empty array.
			for (int i = 0; i < kernelFunctions.Length; i++)
				if ((kernelFunctions[i].functionDescriptor.platformTargets & target) > 0)
					return i;
			return 0;
		}

		public int LoadBalance(int[] dim, int[] blkdim, QValue[] args, QLambdaExpression[] kernelFunctions)
		{
			// A single candidate needs no decision; an empty array, by contrast, still reaches the
			// checks below.
			if (kernelFunctions.Length == 1)
				return 0;
			
			int dims = Utils.Product(dim);
			int bestkernel = 0;

			PlatformTargets destTargets = PlatformTargets.None;
			
			int maxComplexityLevel = 0;
			// Combines all candidates' target bits and takes their highest complexity, so the same
			// tests as LoadBalance apply to the set.
			foreach (var kfunc in kernelFunctions)
			{
				destTargets |= kfunc.functionDescriptor.platformTargets;
				maxComplexityLevel = Math.Max(maxComplexityLevel, kfunc.functionDescriptor.complexity_level);
			}

			// the user requested only CPU kernel
			if((destTargets & gpuPlatforms) == 0)
			{
				bestkernel = FindKernel(kernelFunctions, cpuPlatforms);
			}
			else if ((destTargets & cpuPlatforms) == 0)
			{
				bestkernel = FindKernel(kernelFunctions, gpuPlatforms);
			}
			else // the user requested any CPU/GPU implementation
			{
				// fallback to alternative scheduling using the scheduling mode specified by the user
				switch (schedulingMode)
				{
					case SchedulingModes.cpu:
						bestkernel = FindKernel(kernelFunctions, cpuPlatforms);
						break;
					case SchedulingModes.gpu:
						bestkernel = FindKernel(kernelFunctions, gpuPlatforms);
						break;
					default: // auto
						// evaluate the complexity theta-criteria for intra-node scheduling
						if (maxComplexityLevel < 8 && dims < dimensionsThreshold)
						{
							IComputationUnit localCpuUnit = SelectCPUUnit();
							// The transfer estimate uses the first CPU-capable candidate; if it is
							// too large, the GPU lookup may still fall back to index 0.
							int iLocalCpuKernel = FindKernel(kernelFunctions, cpuPlatforms);
							QLambdaExpression localCpuKernelDesc = kernelFunctions[iLocalCpuKernel];
							double transferCost = MemoryTransferCostHeuristically(localCpuKernelDesc.functionDescriptor, args,
																		   localCpuUnit);
							// 32 kB copy cost threshold
							if (transferCost <= 32*1024)
							{
								bestkernel = iLocalCpuKernel;
							}
							else
							{
								bestkernel = FindKernel(kernelFunctions, gpuPlatforms);
							}
						}
						// default heuristic for simple compute units
						else
						{
							IComputationUnit gpuUnit = SelectGPUUnit();
							IComputationUnit cpuUnit = SelectCPUUnit();
							
							int iCpuKernel = FindKernel(kernelFunctions, cpuPlatforms);
							int iGpuKernel = FindKernel(kernelFunctions, gpuPlatforms);

							QLambdaExpression cpuKernelDesc = kernelFunctions[iCpuKernel];
							QLambdaExpression gpuKernelDesc = kernelFunctions[iGpuKernel];

							double transferCostGPU = MemoryTransferCost(gpuKernelDesc.functionDescriptor, args, gpuUnit);
							double transferCostCPU = MemoryTransferCost(cpuKernelDesc.functionDescriptor, args, cpuUnit);

							// Same decision as in LoadBalance, but it yields a candidate index;
							// the units only serve to measure costs.
							if (xeonPhiMode && dims < dimensionsThreshold)
								bestkernel = iCpuKernel;
							else if (transferCostCPU * 1.2 >= transferCostGPU)
								bestkernel = iGpuKernel;
							else
								bestkernel = iCpuKernel;
						}

						break;
				}
			}

			

			return bestkernel;
		}
	}
}
