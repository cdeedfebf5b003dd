using System;
using System.IO;
using System.Runtime.InteropServices;
using Quasar.Computations.CPU;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// Native library loading, element storage accounting and system information of CpuMgr
	/// (the CPU engine loads its compiled kernel modules through these).
	/// </summary>
	public class CpuMgrTests
	{
		[Fact]
		public void LoadsNativeLibrariesAndFindsSymbols()
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				return;
			IntPtr libm = CpuMgr.Generic_LoadLibrary("libm.so.6");
			try
			{
				Assert.NotEqual(IntPtr.Zero, CpuMgr.Generic_GetProcAddress(libm, "cos"));
				Assert.Equal(IntPtr.Zero, CpuMgr.Generic_GetProcAddress(libm, "no_such_function_here"));
			}
			finally
			{
				CpuMgr.Generic_FreeLibrary(libm);
			}
			Assert.Throws<DllNotFoundException>(() => CpuMgr.Generic_LoadLibrary("/nonexistent/module.so"));
		}

		[Fact]
		public void ElementStorageIsAccounted()
		{
			long before = CpuMgr.AllocatedBytes;
			Array elems = CpuMgr.AllocateConst(typeof(float), 10, sizeof(float), 2.5f);
			Assert.Equal(10, elems.Length);
			Assert.Equal(2.5f, (float)elems.GetValue(9));
			Assert.Equal(before + 40, CpuMgr.AllocatedBytes);
			CpuMgr.Free(null, ref elems, 10, sizeof(float));
			Assert.Null(elems);
			Assert.Equal(before, CpuMgr.AllocatedBytes);
		}

		[Fact]
		public void ReportsProcessorAndMemory()
		{
			Assert.False(string.IsNullOrEmpty(CpuMgr.ProcessorName));
			long total = CpuMgr.GetTotalSystemMemory();
			Assert.True(total > 0);
			Assert.InRange(CpuMgr.GetAvailableSystemMemory(), 1, total);
			Assert.InRange(CpuMgr.GetUsedSystemMemory(), 0, total);
		}
	}
}
