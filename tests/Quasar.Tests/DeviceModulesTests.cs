using System;
using System.IO;
using DirectShowCam;
using Quasar.Computations;
using Quasar.DNN;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The device modules on a machine without their devices: DirectShowCam finds no camera
	/// (stubs/DirectShowLib), Quasar.DNN finds no CUDA device (stubs/CUDA.NET).
	/// </summary>
	public class DeviceModulesTests
	{
		[Fact]
		public void CameraIndexOutOfRangeIsReported()
		{
			var e = Assert.Throws<ArgumentException>(() => new DirectShowCamBase(0));
			Assert.Equal("Camera index should be in the range (0--1)!", e.Message);
			e = Assert.Throws<ArgumentException>(() => new DirectShowCamBase(new[] { 1, 0 }));
			Assert.Contains("Camera index should be in the range", e.Message);
		}

		[Fact]
		public void CudnnVersionIsZeroWithoutCuda()
		{
			Interface.run(null, null);
			Assert.Equal(0.0, Interface.cudnn_version().ToDouble());
		}

		[Fact]
		public void CudnnCallReportsNoCudaDevice()
		{
			Interface.cleanup();
			var e = Assert.ThrowsAny<Exception>(() => Interface.cudnn_softmax_forward("fast", "instance", 1.0, QValue.Empty, 0.0, QValue.Empty));
			Assert.IsNotType<NullReferenceException>(e);
			Assert.Contains("no CUDA device", e.Message);
			e = Assert.ThrowsAny<Exception>(() => Interface.cudnn_nchw_tensor(QValue.Empty));
			Assert.Contains("cudnn_nchw_tensor - cuDNN is not available", e.Message);
		}

		[Fact]
		public void CudnnLayoutConversionsRunOnTheCpu()
		{
			string output = Programs.Quasar("\"" + Programs.Example("cudnn_layout.q") + "\"", Path.GetTempPath());
			Assert.Contains("nchw size: [2, 2, 2, 3]", output);
			Assert.Contains("y[1,0,1,2] = 21, x[1,2,0,1] = 21", output);
			Assert.Contains("nchw data: [0, 4, 8, 12, 16, 20, 2, 6, 10, 14, 18, 22, 1, 5, 9, 13, 17, 21, 3, 7, 11, 15, 19, 23]", output);
			Assert.Contains("hwcn size: [2, 3, 2, 2], data: [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23]", output);
			Assert.Contains("ncdhw size: [2, 2, 2, 2, 3]", output);
			Assert.Contains("v[1,0,1,1,2] = 45, u[1,2,1,0,1] = 45", output);
			Assert.Contains("hwdcn size: [2, 3, 2, 2, 2], data: [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24,", output);
		}
	}
}
