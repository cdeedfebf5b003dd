// Stand-in for DirectShowLib (the .NET binding of the Windows DirectShow camera API): this machine has no
// DirectShow and no video input devices, so device enumeration finds none and no filter is ever created.
using System;

namespace DirectShowLib
{
	/// <summary>Filter categories (CLSIDs of the system device enumerator).</summary>
	public static class FilterCategory
	{
		/// <summary>CLSID_VideoInputDeviceCategory.</summary>
		public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
	}

	/// <summary>A device found by the system device enumerator.</summary>
	public class DsDevice
	{
		private DsDevice(string name, string devicePath)
		{
			Name = name;
			DevicePath = devicePath;
		}

		public string Name { get; private set; }
		public string DevicePath { get; private set; }

		/// <summary>The devices of a filter category: none, there is no DirectShow on this machine.</summary>
		public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
		{
			return new DsDevice[0];
		}
	}

	/// <summary>A DirectShow filter (IBaseFilter).</summary>
	public interface IBaseFilter
	{
	}

	/// <summary>Camera control properties (CameraControlProperty).</summary>
	public enum CameraControlProperty { Pan = 0, Tilt = 1, Roll = 2, Zoom = 3, Exposure = 4, Iris = 5, Focus = 6 }

	/// <summary>Camera control flags (CameraControlFlags).</summary>
	[Flags]
	public enum CameraControlFlags { None = 0, Auto = 1, Manual = 2 }

	/// <summary>Video processing amplifier properties (VideoProcAmpProperty).</summary>
	public enum VideoProcAmpProperty
	{
		Brightness = 0, Contrast = 1, Hue = 2, Saturation = 3, Sharpness = 4,
		Gamma = 5, ColorEnable = 6, WhiteBalance = 7, BacklightCompensation = 8, Gain = 9,
	}

	/// <summary>Video processing amplifier flags (VideoProcAmpFlags).</summary>
	[Flags]
	public enum VideoProcAmpFlags { None = 0, Auto = 1, Manual = 2 }

	/// <summary>Camera controls of a capture filter (IAMCameraControl); results are HRESULTs.</summary>
	public interface IAMCameraControl
	{
		int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags);
		int Set(CameraControlProperty property, int value, CameraControlFlags flags);
		int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
	}

	/// <summary>Video processing controls of a capture filter (IAMVideoProcAmp); results are HRESULTs.</summary>
	public interface IAMVideoProcAmp
	{
		int GetRange(VideoProcAmpProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags);
		int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);
		int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags);
	}
}
