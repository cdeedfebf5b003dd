/*
 * Static front end to the CUDA engine: Engine stores and fetches it through RuntimeSystem's
 * thread-pool object store, and most other members forward to that engine's context, core module,
 * memory manager, profiler or command factory. NumDevices probes the hardware through the engine's
 * context when one exists, or through a temporary context otherwise. As a side effect it fills the
 * cached version and lowest compute capability that CUDAVersion and CUDAComputeCapability read.
 * PrintVersion writes a device report to CoreLibrary.StdOut, and Align and
 * GetMaxBlocksPerStreamingProcessor are pure size and launch-limit helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations.Runtime;
using Quasar.Profiler;

namespace Quasar.Computations.CUDA
{
	public static class CuMgr
	{
		/// <summary>
		/// Lowest compute capability across all devices; stays null until NumDevices has completed
		/// a query.
		/// </summary>
		private static Version cudaComputeCapability;
		private static Version cudaVersion;
		/// <summary>
		/// Null means not yet probed; a failed probe leaves it null, so the next read tries again.
		/// </summary>
		private static int? numDevices;

		public static CuEngine Engine
		{
			get { return RuntimeSystem.GetThreadPoolObj<CuEngine>(2); }

            internal set { RuntimeSystem.SetThreadPoolObj<CuEngine>(2, value); }
		}

         public static int NumDevices
        {
            get
            {
                // Cached after the first successful probe, so later reads neither touch the driver
                // nor refresh the version fields.
                if (numDevices != null) return numDevices.Value;

                if (Engine != null && Engine.cuda != null)
                {
                    cudaVersion = Engine.cuda.Version;
                    // Min over Version objects picks the lowest capability, so devices of 3.5 and
                    // 6.1 yield 3.5; on an empty device list Min returns null for this reference
                    // type.
                    cudaComputeCapability = (from dev in Engine.cuda.Devices select dev.ComputeCapability).Min();
                    numDevices = Engine.cuda.GetDeviceCount();
                }
                else
                {
                    try
                    {
                        using (GASS.CUDA.CUDA cuda = GASS.CUDA.CUDA.Create(true, InitializationFlags.None))
                        {
                            cuda.Init(InitializationFlags.None);
                            cudaVersion = cuda.Version;
                            cudaComputeCapability = (from dev in cuda.Devices select dev.ComputeCapability).Min();                            
                            numDevices = cuda.GetDeviceCount();
                        }
                    }
                    catch (CUDAException)
                    {
                        // Driver errors and a missing CUDA library both report zero devices
                        // without caching the result.
                        return 0;
                    }
                    catch (System.DllNotFoundException)
                    {
                        return 0;
                    }
                }

                return numDevices.Value;
            }
        }

		public static Version CUDAVersion { get { return cudaVersion; } }

		public static Version CUDADriverVersion { get { return CUDADriver.Version; } }

		public static Version CUDAComputeCapability 
        {
            get 
            {
                // Reading NumDevices here may fill cudaComputeCapability, which the else branch
                // then returns. With no devices, 3.0 is reported for CUDA runtime major 9 or
                // later, and 2.0 otherwise.
                if (cudaComputeCapability == null && NumDevices == 0)
                {
                    if (CUDARuntime.Version.Major >= 9)
                        return new Version(3, 0);
                    else
                        return new Version(2, 0);
                }
                else
                    return cudaComputeCapability; 
            }
        }

		public static void PrintVersion()
		{
			TextWriter sw = CoreLibrary.StdOut;

			try
			{
				using (GASS.CUDA.CUDA cuda = GASS.CUDA.CUDA.Create(true, InitializationFlags.None))
				{
					cuda.Init(InitializationFlags.None);

					// Bit width is eight times the byte size of a device pointer, so 8 bytes gives
					// 64.
					sw.WriteLine("CUDA (driver version: {0}, runtime version: {1}, {2}-bit)", 
						CUDADriver.Version, CUDARuntime.Version, 8*Marshal.SizeOf(typeof(CUdeviceptr)));

					foreach (Device device in cuda.Devices)
					{
						// Total memory is converted from bytes to megabytes, so 4294967296 bytes
						// prints 4096.
						sw.WriteLine("GPU #{4} - {0} [Mem: {1} MB, Compute cap.: {2}, {3} cores]", device.Name,
							((Int64)device.TotalMemory) / 1024 / 1024, device.ComputeCapability.ToString(), 
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MULTIPROCESSOR_COUNT, device.Handle), device.Ordinal);

						sw.WriteLine("    Clock rate: {0} MHz",
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_CLOCK_RATE, device.Handle) / 1000);

						sw.WriteLine("    Can map host memory: {0}", 
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_CAN_MAP_HOST_MEMORY, device.Handle));

						sw.WriteLine("    Supports concurrent kernels: {0}",
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_CONCURRENT_KERNELS, device.Handle));

						sw.WriteLine("    Integrated with CPU memory: {0}",
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_INTEGRATED, device.Handle));

						sw.WriteLine("    Maximum texture dimensions (1D): {0}",
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE1D_WIDTH, device.Handle));
						sw.WriteLine("    Maximum texture dimensions (2D): {0}x{1}",
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_HEIGHT, device.Handle),
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_WIDTH, device.Handle));
						sw.WriteLine("    Maximum texture dimensions (3D): {0}x{1}x{2}",
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_HEIGHT, device.Handle),
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_WIDTH, device.Handle),
							cuda.GetDeviceAttribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_DEPTH, device.Handle));

						// Capability is folded into one number: 1.2 becomes 120 and triggers the
						// warning, while 1.3 becomes 130 and does not.
						if (device.ComputeCapability.Major * 100 + device.ComputeCapability.Minor * 10 < 130)
						{
							ConsoleColor oldConsoleColor = Console.ForegroundColor;
							Console.ForegroundColor = ConsoleColor.Red;
							sw.WriteLine("Warning - Quasar requires a device with compute capability of at least 1.3.");
							Console.ForegroundColor = oldConsoleColor;
						}
					}
					
				}
			}
			catch (Exception)
			{
				// Any exception, including one from a device query partway through the list, ends
				// the report with this line.
				sw.WriteLine("CUDA not installed (or runtime library CUDART.dll not found).");
			}
		}

		public static GASS.CUDA.CUDA cuda
		{
			get
			{
				if (Engine == null)
					return null;
				return Engine.cuda;
			}
		}

		public static CUmodule CoreLib
		{
			get { return Engine.coreLib; }
		}

		public static CuEngine.FunctionInfo GetCoreLibFunction(string functionName)
		{
			// Core library functions are looked up in the module registered as $CORELIB; a missing
			// entry raises an internal error instead of returning null.
			CuEngine.FunctionInfo finfo = Engine.GetModuleFunction("$CORELIB", functionName);
			if (finfo == null)
				throw new ApplicationException(String.Format("Internal runtime error: function '{0}' is missing in built-in library!",
					functionName));
			return finfo;
		}

		public static CuMemoryMgr MemoryMgr
		{
			get { return Engine.memoryMgr; }
		}

		public static ProfilerBase DeviceProfiler
		{
			set
			{
				if (Engine == null)
					return;

				// A profiler without device-level profiling is stored as null, which disables
				// device profiling; assigning null also clears it.
				if (value != null && !value.QueryCaps(ProfilerCapabilities.DeviceLevelProfiling))
					Engine.deviceProfiler = null;
				else
					Engine.deviceProfiler = value;
			}
			get { return Engine.deviceProfiler; }
		}

		public static CuCommand CreateCommand(params CuPin[] pins)
		{
			return Engine.CreateCommand(pins);
		}

		public static bool IsInitialized
		{
			get { return Engine != null; }
		}

		public static RuntimeSettings RuntimeSettings
		{
			get { return Engine != null ? Engine.settings : null; }
		}

		public static int Align(int size, int alignmentSize)
		{
			// Rounds up to a multiple of a power-of-two alignment, e.g. size 13 with alignment 8
			// gives (13+7) & ~7 = 16.
			size = (size + alignmentSize - 1) & ~(alignmentSize - 1);
			return size;
		}

		public static int GetMaxBlocksPerStreamingProcessor(Version computeCapability)
		{
			// Major 5 and above allows 32 blocks per multiprocessor, majors 3 and 4 allow 16, and
			// older devices allow 8.
			if (computeCapability.Major >= 5)
				return 32;
			else if (computeCapability.Major >= 3)
				return 16;
			else
				return 8;
		}
	}
}
