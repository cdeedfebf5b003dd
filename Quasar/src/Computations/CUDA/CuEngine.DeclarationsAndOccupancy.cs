/*
 * Gathers CuEngine's device-side helpers: byte-size constants taken from marshalled types, lookup
 * of the CUDA device runtime library, device-to-host copies, module and function records, and
 * launch tuning. Launch tuning runs in three steps. SetFunctionSharedMemory sets a kernel's cache
 * preference and shared-memory carveout. CalculateOccupancy estimates active warps and blocks per
 * streaming processor from register and shared memory use. CalculateOptimalGridSize turns that
 * estimate into a block count. Copies from buffers pinned in device memory go through a pinned
 * command, and the load balancer returns the index of a kernel option for CPU or GPU execution.
 */
using System;
using System.Collections.Generic;
using GASS.CUDA;
using GASS.CUDA.Types;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GASS.Types;
using System.IO;
using System.Linq;
using Quasar.Profiler;
using Quasar.Utils;
using Quasar.Computations.Math;

namespace Quasar.Computations.CUDA
{
	using Math = System.Math;

	public sealed unsafe partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
	{
		/// <summary>
		/// The pointer width of the CUDA device pointer type sets these flags: 4 bytes marks a
		/// 32-bit build and 8 bytes a 64-bit one.
		/// </summary>
		public static readonly bool CUDA32 = Marshal.SizeOf(typeof(CUdeviceptr)) == 4;
		public static readonly bool CUDA64 = Marshal.SizeOf(typeof(CUdeviceptr)) == 8;

		/// <summary>
		/// Each alignment value is a marshalled byte size. The complex entries reuse a component or
		/// double size, except ALIGN_DOUBLECOMPLEX, which is two doubles (16 bytes).
		/// </summary>
		internal static readonly int ALIGN_INTPTR = Marshal.SizeOf(typeof(CUdeviceptr));
		internal static readonly int ALIGN_FLOAT = Marshal.SizeOf(typeof(float));
		internal static readonly int ALIGN_HALF = Marshal.SizeOf(typeof(HalfFloat));
		internal static readonly int ALIGN_FLTCOMPLEX = ALIGN_FLOAT;
		internal static readonly int ALIGN_DOUBLE = Marshal.SizeOf(typeof(double));
		internal static readonly int ALIGN_COMPLEX = Marshal.SizeOf(typeof(double));
		internal static readonly int ALIGN_DOUBLECOMPLEX = 2 * Marshal.SizeOf(typeof(double));
		internal static readonly int ALIGN_HALFCOMPLEX = ALIGN_FLTCOMPLEX;
		internal static readonly int ALIGN_INT = Marshal.SizeOf(typeof(int));
		internal static readonly int ALIGN_LONG = Marshal.SizeOf(typeof(long));
		internal static readonly int ALIGN_LONGLONG = Marshal.SizeOf(typeof(long));
		internal static readonly int ALIGN_CHAR = Marshal.SizeOf(typeof(sbyte));
		internal static readonly int ALIGN_SHORT = Marshal.SizeOf(typeof(short));

		/// <summary>
		/// Event-handler form of MakeCurrent, so the engine's context can be made current in
		/// response to an event.
		/// </summary>
		void MakeCurrentHandler(object sender, EventArgs e)
        {
			MakeCurrent();
        }

		//--------------------------------------------------- public interface
		public static readonly int CUDEVICEPTR_SIZE = Marshal.SizeOf(typeof(CUdeviceptr));

		/// <summary>
		/// Finds the CUDA device runtime static library once, on the first Value access. Lazy keeps
		/// the result, and because it also caches a thrown exception, later accesses rethrow it.
		/// </summary>
		private static Lazy<string> DeviceRuntimeLibFileName = new Lazy<string>(() =>
		{
			string libName;
			string[] locations;
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Windows:
					libName = "cudadevrt.lib";
					// Picks the library subfolder by process bitness: a 4-byte IntPtr gives Win32,
					// anything else gives x64.
					string subdir = IntPtr.Size == 4 ? "Win32" : "x64";
					// If CUDA_PATH is unset, Path.Combine receives null and throws.
					locations = new string[] { Path.Combine(Environment.GetEnvironmentVariable("CUDA_PATH"), "lib", subdir, libName) };
					break;
				case RuntimeSystem.Platforms.Unix:
					libName = "libcudadevrt.a";
					// The candidates are the linker search directories followed by each
					// LD_LIBRARY_PATH entry. An unset variable adds one empty entry, which
					// Path.Combine turns into the bare file name.
					locations = Linker.SearchDirectories.Concat((Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? string.Empty).Split(':')).Select(i => Path.Combine(i, libName)).ToArray();
					break;
				default:
					throw new NotImplementedException("DeviceRuntimeLibFileName not implemented for Mac OS X");
			}
			// The first candidate that exists wins, so directory order sets precedence.
			foreach (var location in locations)
				if (File.Exists(location))
					return location;
			// On Unix the search falls back to the paths printed by the locate tool, again keeping
			// the first one that exists.
			if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
				foreach (var location in Linker.CallProcess("locate", "libcudadevrt.a"))
					if (File.Exists(location))
						return location;
			throw new InvalidOperationException(string.Format("CUDA dynamic parallelism handler - could not find the CUDA device runtime file '{0}'!", libName));
		});

		public CuCommand CreateCommand(params CuPin[] pins)
		{
			// The profiler is read once, so the null test and the constructor see the same value.
			// When a profiler is attached, the command is a profiled one.
			var profiler = deviceProfiler;
			return profiler != null ? new CuProfiledCommand(this, profiler, pins) : new CuCommand(this, pins);
		}

		public struct Statistics
		{
			public long MemUsageCurrent;
			public long MemUsageMax;
			public long MemUsageAllocated;
			public long MemTotalAllocTime;
			public long DynamicKernelMemAllocated;
			public long DynamicKernelMemTotal;
		}

		public Statistics GetStatistics()
		{
			// The dynamic-kernel figures are 0 when no dynamic memory manager exists.
			return new Statistics
			{
				MemUsageCurrent = curMemUse,
				MemUsageMax = maxMemUse,
				MemUsageAllocated = curMemAllocated,
				MemTotalAllocTime = totalAllocTime,
				DynamicKernelMemTotal = dynamicMemoryMgr != null ? dynamicMemoryMgr.TotalMemory : 0,
				DynamicKernelMemAllocated = dynamicMemoryMgr != null ? dynamicMemoryMgr.GetTotalUsed() : 0,
			};
		}

		public long FreeMemory { get { return (long)cuda.FreeMemory; } }

		public void ResetMaxMemoryUsage()
		{
			maxMemUse = 0;
		}

		public void CopyDeviceToHost(CUdeviceptr srcDevPtr, IntPtr dstPtr, SizeT size)
		{
			// The owner lookup runs before the zero-size test, so the pointer is resolved even for
			// empty copies.
			var srcOwner = memoryMgr.GetOwner((CuMemoryMgr.UnifiedPtr)srcDevPtr);

			if ((ulong)size == 0) return;

			// Buffers not pinned in device memory are copied directly and flagged as pending work
			// on the default stream. Pinned ones go through a command holding a pin on the owner
			// and block until it completes.
			if ((srcOwner.MemFlags & CuMemFlags.PinnedInDevMem) == 0)
			{
				cuda.CopyDeviceToHost(srcDevPtr, dstPtr, size);
				defaultStreamOperationsPending = true;
			}
			else
				using (var cmd = CreateCommand(CuPin.Get(srcOwner, false)))
				{
					cmd.CopyDeviceToHost(srcDevPtr, dstPtr, size);
					cmd.WaitForCompletion(null);
				}
		}

		public void CopyDeviceToHost(CUdeviceptr src, Array dst)
		{
			// The byte count is the element count times the marshalled element size, so a
			// float[100] gives 400. The array stays pinned only for the duration of the copy.
			var bytesize = (SizeT)(dst.Length * Marshal.SizeOf(dst.GetType().GetElementType()));
			var dstHandle = GCHandle.Alloc(dst, GCHandleType.Pinned);
			CopyDeviceToHost(src, dstHandle.AddrOfPinnedObject(), bytesize);
			dstHandle.Free();
		}

		public void CopyDeviceToHost<T>(CUdeviceptr src, MemorySpan<T> memorySpan) where T : struct
		{
			// Copies the span's full byte size into its pointer.
			CopyDeviceToHost(src, memorySpan.Pointer, (SizeT)memorySpan.SizeBytes);
		}

		[DebuggerDisplay("{moduleName} {functionName}")]
		public struct ModuleFunctionEntry
		{
			public readonly string moduleName;
			public readonly string functionName;
			/// <summary>
			/// Equality and the hash both use the two names, so two entries match only when the
			/// module and function names are both equal.
			/// </summary>
			public ModuleFunctionEntry(string moduleName, string functionName) { this.moduleName = moduleName; this.functionName = functionName; }
			public override int GetHashCode() { return moduleName.GetHashCode() ^ functionName.GetHashCode(); }
			public override bool Equals(object obj) { var e = (ModuleFunctionEntry)obj; return e.moduleName == moduleName && e.functionName == functionName; }
		}

		/// <summary>
		/// Per-module record. The file's UTC write time is read at construction, and the device
		/// function pointer table starts empty.
		/// </summary>
		public class ModuleInfo
		{
			public readonly string moduleName;
			public readonly string moduleFilename;
			public readonly CUmodule moduleHandle;
			public readonly DateTime lastWriteTime;
			public CUdeviceptr errorPtr;
			public Dictionary<string, CUdeviceptr> deviceFunctionPtrTable = new Dictionary<string, CUdeviceptr>();

			public ModuleInfo(string moduleName, string moduleFilename, CUmodule moduleHandle)
			{
				this.moduleName = moduleName; this.moduleFilename = moduleFilename;
				this.moduleHandle = moduleHandle; lastWriteTime = File.GetLastWriteTimeUtc(moduleFilename);
			}
		}

		/// <summary>
		/// Returns the counter after incrementing it, so each call yields one more than the
		/// previous call.
		/// </summary>
		internal int CreateOid() { return ++oidCount; }

		public class FunctionInfo
		{
			public readonly ModuleInfo moduleInfo;
			public readonly string functionName;
			public cudaFuncCache functionCache;
			public readonly CUfunction functionPtr;
			public readonly int maxThreadsPerBlock;
			public readonly int numRegisters;
			
			/// <summary>
			/// The register count and thread limit are read from the driver once, here.
			/// functionCache starts at PreferNone, so the first SetFunctionSharedMemory call passes
			/// the cache check with either mode.
			/// </summary>
			public FunctionInfo(ModuleInfo moduleInfo, string functionName, CUfunction function)
			{
				this.moduleInfo = moduleInfo;
				this.functionName = functionName;
				functionPtr = function;
				functionCache = cudaFuncCache.cudaFuncCachePreferNone;
				maxThreadsPerBlock = CuMgr.cuda.GetFunctionAttribute(function, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_MAX_THREADS_PER_BLOCK);
				numRegisters = CuMgr.cuda.GetFunctionAttribute(functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_NUM_REGS);
			}
		}

		/// <summary>
		/// A null size means no shared memory and prefers L1, while any value prefers shared. The
		/// stored mode short-circuits repeat calls, so a later call with a different size but the
		/// same mode makes no driver call. A null function makes no driver call at all.
		/// </summary>
		public void SetFunctionSharedMemory(FunctionInfo fun, int? size)
		{
			bool needSharedMem = size != null;
			var cacheMode = needSharedMem ? cudaFuncCache.cudaFuncCachePreferShared : cudaFuncCache.cudaFuncCachePreferL1;
			if (fun != null)
			{
				if (fun.functionCache == cacheMode)
					return;
				fun.functionCache = cacheMode;
			}
			// The cache config is set only below architecture 520. From 700 the carveout is set
			// instead: 100 percent for 16 KiB or more, 50 below that, and 0 without shared memory.
			if (fun != null && cudaArch < 520)
				cuda.SetFunctionCacheConfig(fun.functionPtr, cacheMode);
			if (fun != null && cudaArch >= 700)
			{
				//unlock the maximum used shared memory on the function
				cuda.SetFunctionAttribute(fun.functionPtr, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_PREFERRED_SHARED_MEMORY_CARVEOUT
					, needSharedMem ? (size.Value >= 16 * 1024 ? 100 : 50) : 0);
				// Only requests of 16 KiB or more raise the dynamic shared memory ceiling, to the
				// per-SM maximum.
				if (needSharedMem && size.Value >= 16 * 1024)
					cuda.SetFunctionAttribute(fun.functionPtr,  CUFunctionAttribute.CU_FUNC_ATTRIBUTE_MAX_DYNAMIC_SHARED_SIZE_BYTES, maxSharedMemoryPerStreamingProcessor /*only applied on opt-in*/);
			}
		}

		public static ulong GetAddress(IPinnableObject pinnableObj)
		{
			return (ulong)pinnableObj.deviceptr;
		}

		public bool IsDynamicMemoryPointer(CUdeviceptr ptr)
		{
			return dynamicMemoryMgr.IsValidPointer(ptr);
		}

		public bool IsUnregisteredDynamicMemoryPointer(CUdeviceptr ptr)
		{
			return dynamicMemoryMgr.IsValidPointer(ptr) && !dynamicMemoryMgr.IsRegistered(ptr);
		}

        //--------------------------------------------------- internal interface
		public QEventTimer CreateEventTimer() { return new CuEventTimer(CuEventTimer.Modes.CUDAEvent, this); }

		enum ErrorCodes { None, OutOfBounds, Overflow, UserError, NanOrInf, NaN, AssertionFailed, DynMemBlockSizeTooLarge, DynMemOutOfMemory, DynMemInvalidState }
		struct ErrorArgs { public CUdeviceptr target; public int target_bytes; public ErrorCodes code; }

		struct GroupedFactor { public int factor; public int count; }

		//--------------------------------------------------- Implementation internal interface

		public enum OccupancyLimits { None, Warp, Register, Shared, DataDim }

		/// <summary>
		/// Worked example used below: 256 threads, 32 registers, no shared memory, warp size 32, 64
		/// warps per SM, 65536 for MaxRegistersPerBlock, 32 for MaxBlocksPerStreamingProcessor, and
		/// 80 SMs.
		/// </summary>
		public void CalculateOccupancy(FunctionInfo function, int? sharedMemSize, int numThreadsPerBlock, int maxBlocksLaunchDims, out float occupancy, out int maxBlocksPerSM, out OccupancyLimits warpLimit, out OccupancyLimits blockLimit)
		{
			int actSharedMemSize = sharedMemSize != null ? sharedMemSize.Value : 0;
			int numRegs = function.numRegisters;
			// Rounds threads up to whole warps: 256 threads give 8 warps and 257 give 9.
			int numWarpsPerBlock = (numThreadsPerBlock + WarpSize - 1)/ WarpSize;
			// In the example, 32 registers × 32 threads = 1024, already a multiple of 256; times 8
			// warps this gives 8192.
			int regAllocSize = Math2.Ceiling(numRegs * WarpSize, 256) * numWarpsPerBlock;   // accodring to the occupancy calc http://developer.download.nvidia.com/compute/cuda/CUDA_Occupancy_calculator.xls
			//tex: $$ numActiveWarps = min(\frac{smWarps}{Warps}, \frac{smRegs}{WarpRegs}, \frac{smShared}{BlockShared}, NumDataDimWarps) $$
			int maxWarpsPerSM = MaxWarpsPerStreamingProcessor;
			// The result is at least 1 even when one warp's registers exceed the budget. In the
			// example, 65536 / 1024 = 64.
			int warpLimitPerSM_regs = Math.Max(1, MaxRegistersPerBlock / (regAllocSize / numWarpsPerBlock));
			// Without shared memory this equals one block's warps, so it never limits. Otherwise
			// it is the number of whole blocks that fit, times warps per block.
			int warpLimitPerSM_shared = actSharedMemSize == 0 ? numWarpsPerBlock : MaxSharedMemoryPerBlock / actSharedMemSize * numWarpsPerBlock;
			// Including numWarpsPerBlock in the minimum caps this at one block's warps before
			// rounding to 4. In the example, min(64, 64, 8, 8) = 8.
			int warpLimitPerSM = Math2.Ceiling(Math2.Min(maxWarpsPerSM, warpLimitPerSM_regs, warpLimitPerSM_shared, numWarpsPerBlock), 4);
			// The checks run in the order Warp, Register, Shared, and Shared counts only for a
			// positive size. The example's 8 matches none of them, giving None.
			warpLimit = warpLimitPerSM == maxWarpsPerSM ? OccupancyLimits.Warp : warpLimitPerSM == warpLimitPerSM_regs ? OccupancyLimits.Register : warpLimitPerSM == warpLimitPerSM_shared && sharedMemSize > 0 ? OccupancyLimits.Shared : OccupancyLimits.None;
			//tex: $$ numActiveBlocks = min(\frac{WarpSlots}{BlockWarps}, \frac{smRegs}{BlockRegs}, \frac{smShared}{BlockShared}, DataDimBlocks, MaxBlocks) $$
			int maxBlocksPerSM_saturatingWarpSlots = maxWarpsPerSM / warpLimitPerSM;
			// Adds one register per thread. In the example, 65536 / (33 × 8 × 32) = 65536 / 8448 =
			// 7.
			int maxBlocksPerSM_saturatingRegs = MaxRegistersPerBlock / ((numRegs + 1) * numWarpsPerBlock * WarpSize);   ////I saw the +1 in the occupancy calc
			// Requests under 16 KiB see half of the SM's shared memory, matching the 50 percent
			// carveout set by SetFunctionSharedMemory. Without shared memory the warp-slot count
			// is reused, which is 64 / 8 = 8 in the example.
			int maxBlocksPerSM_saturatingShared = actSharedMemSize == 0 ? maxBlocksPerSM_saturatingWarpSlots : ((actSharedMemSize < 16 * 1024 ? maxSharedMemoryPerStreamingProcessor / 2 : maxSharedMemoryPerStreamingProcessor) / actSharedMemSize);
			// Each per-SM limit is scaled to the whole device before taking the minimum with the
			// launch cap. In the example, min(640, 560, 640, 2560, cap) = 560.
			int maxBlocksMode = Math2.Min(maxBlocksPerSM_saturatingWarpSlots * numStreamingProcessors, maxBlocksPerSM_saturatingRegs * numStreamingProcessors, maxBlocksPerSM_saturatingShared * numStreamingProcessors, MaxBlocksPerStreamingProcessor * numStreamingProcessors, maxBlocksLaunchDims);
			// Ceiling division back to per SM: 560 / 80 = 7, which equals the register limit, so
			// blockLimit becomes Register.
			maxBlocksPerSM = (maxBlocksMode + numStreamingProcessors - 1) / numStreamingProcessors;
			// DataDim is reported when the launch cap is the minimum or the per-SM count is below
			// maxBlocksPerStreamingProcessor.
			blockLimit = maxBlocksPerSM == maxBlocksPerSM_saturatingWarpSlots ? OccupancyLimits.Warp : maxBlocksPerSM == maxBlocksPerSM_saturatingRegs ? OccupancyLimits.Register : maxBlocksPerSM == maxBlocksPerSM_saturatingShared && sharedMemSize > 0 ? OccupancyLimits.Shared :
				maxBlocksMode == maxBlocksLaunchDims || maxBlocksPerSM < maxBlocksPerStreamingProcessor ? OccupancyLimits.DataDim : OccupancyLimits.None;

			// Percentage of all warp slots in use. In the example, 8 × 560 × 100 / (64 × 80) =
			// 87.5.
			occupancy = warpLimitPerSM * maxBlocksMode * 100f / (maxWarpsPerSM * numStreamingProcessors);
		}

		private int CalculateOptimalGridSize(FunctionInfo function, int? sharedMemSize, bool usesGridSynchronization, bool numBlocksPowOfTwo, int numThreads)
		{
			float occupancy; int maxBlocksPerSM;
			OccupancyLimits warpLimit, blockLimit;
			// Passing int.MaxValue as the launch cap leaves only the hardware limits to bound the
			// count.
			CalculateOccupancy(function, sharedMemSize, numThreads, int.MaxValue, out occupancy, out maxBlocksPerSM, out warpLimit, out blockLimit);
			int numBlocks = maxBlocksPerSM; 
			// With grid synchronization the count is maxBlocksPerSM × SMs, which is 560 in the
			// example; otherwise it is twice that. Math2.PrevPow2 can then reduce it to a power of
			// two.
			if (usesGridSynchronization)
				numBlocks *= numStreamingProcessors; //the grid sync needs all the blocks on the GPU
			else 
				numBlocks *= (numStreamingProcessors *2);  //arbitrary number so when a SP finished one block it does not idle waiting for the next one to be schedulded
			if (numBlocksPowOfTwo)
				numBlocks = Math2.PrevPow2(numBlocks);

			return numBlocks;
		}

		int IBasicLoadBalancer.LoadBalance(int[] dim, int[] blkdim, QValue[] args, QLambdaExpression[] kernelFunctions)
		{
			var schedulingParams = runtimeAPI.GetSchedulingParams();
			CuRuntimeAPI.Target effMode = CuRuntimeAPI.Target.@default;
			var cpuOptionIndex = -1; var gpuOptionIndex = -1;
			// Stores the first option whose targets include GPU in cpuOptionIndex, and the first
			// option including CPU in gpuOptionIndex. Default counts as both, so a single Default
			// option fills both indices.
			for (var optionIndex = 0; optionIndex < kernelFunctions.Length; ++optionIndex)
			{
				var fun = kernelFunctions[optionIndex];
				if ((fun.functionDescriptor.platformTargets == PlatformTargets.Default || (fun.functionDescriptor.platformTargets & PlatformTargets.GPU) > 0))
				{
					if (cpuOptionIndex == -1) cpuOptionIndex = optionIndex;
				}
				if ((fun.functionDescriptor.platformTargets == PlatformTargets.Default || (fun.functionDescriptor.platformTargets & PlatformTargets.CPU) > 0))
				{
					if (gpuOptionIndex == -1) gpuOptionIndex = optionIndex;
				}
			}
			// If either index is still -1, option 0 is returned.
			if (cpuOptionIndex < 0 || gpuOptionIndex < 0)
				return 0;  //no need for any load balance
			// A scheduling mode of gpu or cpu forces the target; any other mode leaves it at
			// default.
			if (schedulingParams != null)
				switch (schedulingParams.mode)
				{
					case CuRuntimeAPI.SchedulingModes.gpu:
						effMode = CuRuntimeAPI.Target.gpu;
						break;
					case CuRuntimeAPI.SchedulingModes.cpu:
						effMode = CuRuntimeAPI.Target.cpu;
						break;
				}

			// LoadBalancerHelper receives the total element count (the product of dim) and may
			// change effMode. If it returns false while effMode is still default, GPU is chosen.
			if (!LoadBalancerHelper(args, CoreUtils.Prod(dim), kernelFunctions[0].functionDescriptor, ref effMode, 0) && effMode == CuRuntimeAPI.Target.@default)
				effMode = CuRuntimeAPI.Target.gpu;

			return effMode == CuRuntimeAPI.Target.gpu ? cpuOptionIndex : gpuOptionIndex;

		}
	}

}
