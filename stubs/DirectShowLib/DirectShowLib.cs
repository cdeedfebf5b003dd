// Stand-in for DirectShowLib (the .NET binding of the Windows DirectShow camera API): this machine has no
// DirectShow and no video input devices, so device enumeration finds none and no filter is ever created:
// the filter graph objects cannot be created (NotSupportedException, "no DirectShow").
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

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
		/// <summary>The device moniker (binds to the capture filter).</summary>
		public IMoniker Mon { get; private set; }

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

	/// <summary>Pin categories.</summary>
	public static class PinCategory
	{
		/// <summary>PIN_CATEGORY_CAPTURE.</summary>
		public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
	}

	/// <summary>Major media types.</summary>
	public static class MediaType
	{
		/// <summary>MEDIATYPE_Video.</summary>
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
	}

	/// <summary>Media subtypes.</summary>
	public static class MediaSubType
	{
		/// <summary>MEDIASUBTYPE_RGB24.</summary>
		public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
	}

	/// <summary>Format types.</summary>
	public static class FormatType
	{
		/// <summary>FORMAT_VideoInfo.</summary>
		public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
	}

	/// <summary>A media type (AM_MEDIA_TYPE).</summary>
	public class AMMediaType
	{
		public Guid majorType;
		public Guid subType;
		public Guid formatType;
		public IntPtr formatPtr;
	}

	/// <summary>The bitmap header of a video format (BITMAPINFOHEADER).</summary>
	public struct BitmapInfoHeader
	{
		public int Width;
		public int Height;
	}

	/// <summary>A video format block (VIDEOINFOHEADER).</summary>
	public class VideoInfoHeader
	{
		/// <summary>Frame duration in 100 ns units.</summary>
		public long AvgTimePerFrame;
		public BitmapInfoHeader BmiHeader;
	}

	/// <summary>Media type helpers.</summary>
	public static class DsUtils
	{
		/// <summary>Frees the format block of a media type.</summary>
		public static void FreeAMMediaType(AMMediaType mediaType)
		{
			if (mediaType.formatPtr != IntPtr.Zero)
				Marshal.FreeCoTaskMem(mediaType.formatPtr);
			mediaType.formatPtr = IntPtr.Zero;
		}
	}

	/// <summary>A filter graph (IGraphBuilder); results are HRESULTs.</summary>
	public interface IGraphBuilder
	{
		int AddFilter(IBaseFilter filter, string name);
	}

	/// <summary>Builds capture graphs (ICaptureGraphBuilder2); results are HRESULTs.</summary>
	public interface ICaptureGraphBuilder2
	{
		int SetFiltergraph(IGraphBuilder graph);
		int RenderStream(Guid pinCategory, Guid mediaType, object source, IBaseFilter compressor, IBaseFilter renderer);
	}

	/// <summary>Runs and stops a filter graph (IMediaControl); results are HRESULTs.</summary>
	public interface IMediaControl
	{
		int Run();
		int Stop();
	}

	/// <summary>A media sample (IMediaSample).</summary>
	public interface IMediaSample
	{
	}

	/// <summary>The callback of a sample grabber (ISampleGrabberCB).</summary>
	public interface ISampleGrabberCB
	{
		int SampleCB(double sampleTime, IMediaSample sample);
		int BufferCB(double sampleTime, IntPtr buffer, int bufferLength);
	}

	/// <summary>The sample grabber filter (ISampleGrabber); results are HRESULTs.</summary>
	public interface ISampleGrabber
	{
		int SetMediaType(AMMediaType mediaType);
		int GetConnectedMediaType(AMMediaType mediaType);
		int SetBufferSamples(bool bufferThem);
		int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
	}

	/// <summary>The filter graph manager (CLSID_FilterGraph): cannot be created, no DirectShow here.</summary>
	public class FilterGraph
	{
		public FilterGraph() { throw new NotSupportedException("DirectShow is not available on this machine"); }
	}

	/// <summary>The capture graph builder (CLSID_CaptureGraphBuilder2): cannot be created, no DirectShow here.</summary>
	public class CaptureGraphBuilder2
	{
		public CaptureGraphBuilder2() { throw new NotSupportedException("DirectShow is not available on this machine"); }
	}

	/// <summary>The sample grabber filter (CLSID_SampleGrabber): cannot be created, no DirectShow here.</summary>
	public class SampleGrabber
	{
		public SampleGrabber() { throw new NotSupportedException("DirectShow is not available on this machine"); }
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
