using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Quasar.Profiler;
using Quasar.TypeSystem;

namespace Quasar.Computations.CPU
{
	/// <summary>
	/// Static facade of the CPU side of the runtime: the current CpuEngine, the element storage
	/// of CPU matrices, loading of native (CPU) modules and information about the processor and
	/// the system memory.
	/// </summary>
	public static class CpuMgr
	{
		private static string processorName;
		private static string cpuVendor;
		private static long allocatedBytes;

		/// <summary>
		/// The current CPU engine (slot 3 of the runtime context).
		/// </summary>
		public static CpuEngine Engine
		{
			get { return RuntimeSystem.GetThreadPoolObj<CpuEngine>(3); }
			set { RuntimeSystem.SetThreadPoolObj<CpuEngine>(3, value); }
		}

		/// <summary>
		/// The profiler attached to the current CPU engine, or null.
		/// </summary>
		public static ProfilerBase Profiler
		{
			get { var engine = Engine; return engine != null ? engine.Profiler : null; }
		}

		/// <summary>
		/// Scalar type (precision) of the current CPU engine, or else of the current computation engine.
		/// </summary>
		public static ScalarTypes ScalarType
		{
			get
			{
				if (Engine != null)
					return Engine.ScalarType;
				if (CoreLibrary.ComputationEngine != null)
					return CoreLibrary.ComputationEngine.TypeEnvironment.ScalarType;
				throw new InvalidOperationException("No computation engine has been created!");
			}
		}

		#region Element storage

		/// <summary>
		/// Number of bytes currently held by element arrays allocated through Allocate.
		/// </summary>
		public static long AllocatedBytes
		{
			get { return Interlocked.Read(ref allocatedBytes); }
		}

		/// <summary>
		/// Allocates a zero-initialized element array of numel elements of elemSize bytes each.
		/// </summary>
		public static Array Allocate(Type elemType, long numel, int elemSize)
		{
			Array elem = Array.CreateInstance(elemType, numel);
			Interlocked.Add(ref allocatedBytes, numel * elemSize);
			return elem;
		}

		/// <summary>
		/// Allocates an element array with every element set to value.
		/// </summary>
		public static Array AllocateConst(Type elemType, long numel, int elemSize, object value)
		{
			Array elem = Allocate(elemType, numel, elemSize);
			for (long i = 0; i < numel; i++)
				elem.SetValue(value, i);
			return elem;
		}

		/// <summary>
		/// Releases an element array allocated through Allocate; elem is set to null.
		/// </summary>
		public static void Free(CpuEngine engine, ref Array elem, long numel, int elemSize)
		{
			if (elem == null)
				return;
			elem = null;
			Interlocked.Add(ref allocatedBytes, -numel * elemSize);
		}

		#endregion

		#region Native modules

		[DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr Win32LoadLibrary(string fileName);
		[DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
		private static extern IntPtr Win32GetProcAddress(IntPtr module, string procName);
		[DllImport("kernel32", EntryPoint = "FreeLibrary")]
		private static extern bool Win32FreeLibrary(IntPtr module);

		[DllImport("libdl.so.2", EntryPoint = "dlopen")]
		private static extern IntPtr LinuxDlopen(string fileName, int flags);
		[DllImport("libdl.so.2", EntryPoint = "dlsym")]
		private static extern IntPtr LinuxDlsym(IntPtr handle, string symbol);
		[DllImport("libdl.so.2", EntryPoint = "dlclose")]
		private static extern int LinuxDlclose(IntPtr handle);
		[DllImport("libdl.so.2", EntryPoint = "dlerror")]
		private static extern IntPtr LinuxDlerror();

		[DllImport("libSystem.dylib", EntryPoint = "dlopen")]
		private static extern IntPtr MacDlopen(string fileName, int flags);
		[DllImport("libSystem.dylib", EntryPoint = "dlsym")]
		private static extern IntPtr MacDlsym(IntPtr handle, string symbol);
		[DllImport("libSystem.dylib", EntryPoint = "dlclose")]
		private static extern int MacDlclose(IntPtr handle);
		[DllImport("libSystem.dylib", EntryPoint = "dlerror")]
		private static extern IntPtr MacDlerror();

		private const int RTLD_NOW = 2;

		/// <summary>
		/// Loads a native library; throws DllNotFoundException (with the loader's message) when
		/// it cannot be loaded.
		/// </summary>
		public static IntPtr Generic_LoadLibrary(string fileName)
		{
			IntPtr handle;
			string error = null;
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix:
					handle = LinuxDlopen(fileName, RTLD_NOW);
					if (handle == IntPtr.Zero) error = Marshal.PtrToStringAnsi(LinuxDlerror());
					break;
				case RuntimeSystem.Platforms.MacOS:
					handle = MacDlopen(fileName, RTLD_NOW);
					if (handle == IntPtr.Zero) error = Marshal.PtrToStringAnsi(MacDlerror());
					break;
				default:
					handle = Win32LoadLibrary(fileName);
					if (handle == IntPtr.Zero) error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
					break;
			}
			if (handle == IntPtr.Zero)
				throw new DllNotFoundException(string.Format("Cannot load native library '{0}': {1}", fileName, error));
			return handle;
		}

		/// <summary>
		/// Address of an exported symbol of a loaded library, or IntPtr.Zero when there is none.
		/// </summary>
		public static IntPtr Generic_GetProcAddress(IntPtr module, string name)
		{
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix: return LinuxDlsym(module, name);
				case RuntimeSystem.Platforms.MacOS: return MacDlsym(module, name);
				default: return Win32GetProcAddress(module, name);
			}
		}

		/// <summary>
		/// Unloads a library loaded with Generic_LoadLibrary.
		/// </summary>
		public static void Generic_FreeLibrary(IntPtr module)
		{
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix: LinuxDlclose(module); break;
				case RuntimeSystem.Platforms.MacOS: MacDlclose(module); break;
				default: Win32FreeLibrary(module); break;
			}
		}

		/// <summary>
		/// Decompresses an LZMA stream laid out as 5 coder property bytes, the decoded size
		/// (8 bytes) and the compressed data.
		/// </summary>
		public static void DecompressData(Stream inStream, Stream outStream)
		{
			var decoder = new Quasar.Utils.Compress.LZMA.Decoder();
			byte[] properties = new byte[5];
			if (inStream.Read(properties, 0, 5) != 5)
				throw new InvalidDataException("LZMA stream too short!");
			byte[] sizeBuf = new byte[8];
			if (inStream.Read(sizeBuf, 0, 8) != 8)
				throw new InvalidDataException("LZMA stream too short!");
			long size = BitConverter.ToInt64(sizeBuf, 0);
			decoder.SetDecoderProperties(properties);
			decoder.Code(inStream, outStream, inStream.Length - 13, size, null);
		}

		#endregion

		#region Processor and memory

		/// <summary>
		/// The processor model name.
		/// </summary>
		public static string ProcessorName
		{
			get { return processorName ?? (processorName = QueryProcessorInfo("model name", "ProcessorNameString", "machdep.cpu.brand_string")); }
		}

		/// <summary>
		/// The processor model name.
		/// </summary>
		public static string GetProcessorName()
		{
			return ProcessorName;
		}

		/// <summary>
		/// The processor vendor (e.g. GenuineIntel).
		/// </summary>
		public static string GetCPUVendor()
		{
			return cpuVendor ?? (cpuVendor = QueryProcessorInfo("vendor_id", "VendorIdentifier", "machdep.cpu.vendor"));
		}

		/// <summary>
		/// Maximum clock frequency of the processor in MHz (0 when unknown).
		/// </summary>
		public static long GetMaxClockFrequency()
		{
			long mhz;
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix:
					const string maxFreq = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
					if (File.Exists(maxFreq) && long.TryParse(File.ReadAllText(maxFreq).Trim(), out mhz))
						return mhz / 1000;
					double cur;
					string s = QueryProcessorInfo("cpu MHz", null, null);
					return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cur) ? (long)cur : 0;
				case RuntimeSystem.Platforms.MacOS:
					return SysctlLong("hw.cpufrequency_max") / 1000000;
				default:
					using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
						return key == null ? 0 : Convert.ToInt64(key.GetValue("~MHz", 0));
			}
		}

		/// <summary>
		/// Total physical memory in bytes.
		/// </summary>
		public static long GetTotalSystemMemory()
		{
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix: return ReadMemInfo("MemTotal");
				case RuntimeSystem.Platforms.MacOS: return SysctlLong("hw.memsize");
				default: return (long)GetMemoryStatus().ullTotalPhys;
			}
		}

		/// <summary>
		/// Physical memory available for new allocations, in bytes.
		/// </summary>
		public static long GetAvailableSystemMemory()
		{
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix: return ReadMemInfo("MemAvailable");
				case RuntimeSystem.Platforms.MacOS:
					return SysctlLong("vm.page_free_count") * SysctlLong("hw.pagesize");
				default: return (long)GetMemoryStatus().ullAvailPhys;
			}
		}

		/// <summary>
		/// Physical memory in use, in bytes.
		/// </summary>
		public static long GetUsedSystemMemory()
		{
			return GetTotalSystemMemory() - GetAvailableSystemMemory();
		}

		private static string QueryProcessorInfo(string procKey, string registryValue, string sysctlName)
		{
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Unix:
					if (File.Exists("/proc/cpuinfo"))
					{
						foreach (var line in File.ReadLines("/proc/cpuinfo"))
						{
							int colon = line.IndexOf(':');
							if (colon > 0 && line.Substring(0, colon).Trim() == procKey)
								return line.Substring(colon + 1).Trim();
						}
					}
					// ARM kernels have no "model name"/"vendor_id": report the architecture.
					return procKey == "cpu MHz" ? string.Empty : RuntimeInformation.ProcessArchitecture.ToString();
				case RuntimeSystem.Platforms.MacOS:
					return SysctlString(sysctlName);
				default:
					using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
						return key == null ? string.Empty : ((key.GetValue(registryValue) as string) ?? string.Empty).Trim();
			}
		}

		private static long ReadMemInfo(string key)
		{
			foreach (var line in File.ReadLines("/proc/meminfo"))
			{
				if (line.StartsWith(key + ":", StringComparison.Ordinal))
				{
					// e.g. "MemTotal:       16314156 kB"
					var parts = line.Substring(key.Length + 1).Trim().Split(' ');
					return long.Parse(parts[0]) * (parts.Length > 1 && parts[parts.Length - 1] == "kB" ? 1024 : 1);
				}
			}
			return 0;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct MEMORYSTATUSEX
		{
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

		private static MEMORYSTATUSEX GetMemoryStatus()
		{
			var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
			if (!GlobalMemoryStatusEx(ref status))
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			return status;
		}

		[DllImport("libSystem.dylib")]
		private static extern int sysctlbyname(string name, byte[] oldp, ref IntPtr oldlenp, IntPtr newp, IntPtr newlen);

		private static byte[] Sysctl(string name)
		{
			IntPtr len = IntPtr.Zero;
			if (sysctlbyname(name, null, ref len, IntPtr.Zero, IntPtr.Zero) != 0)
				return new byte[0];
			byte[] buf = new byte[len.ToInt64()];
			return sysctlbyname(name, buf, ref len, IntPtr.Zero, IntPtr.Zero) == 0 ? buf : new byte[0];
		}

		private static string SysctlString(string name)
		{
			return Encoding.ASCII.GetString(Sysctl(name)).TrimEnd('\0').Trim();
		}

		private static long SysctlLong(string name)
		{
			byte[] buf = Sysctl(name);
			return buf.Length >= 8 ? BitConverter.ToInt64(buf, 0) : buf.Length >= 4 ? BitConverter.ToInt32(buf, 0) : 0;
		}

		#endregion
	}
}
