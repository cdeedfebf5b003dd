using System;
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
	}
}
