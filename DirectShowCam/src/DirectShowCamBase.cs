using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DirectShowLib;
using Quasar.Computations;

namespace DirectShowCam
{
  /// <summary>
  /// Captures RGB24 frames from one or more DirectShow video input devices, each through its own
  /// capture graph (source filter -> sample grabber). The cameras are numbered by their position
  /// in the list given to the constructor, which is the CamIndex of the frames they deliver.
  /// </summary>
  [QObject.ClassVisible("qdirectshowcam")]
  public class DirectShowCamBase : QObject
  {
    /// <summary>
    /// Raised on the DirectShow streaming thread for every captured frame. The frame lies in a
    /// buffer of this object that the next frame of the same camera overwrites.
    /// </summary>
    public event EventHandler<VideoFrameCapturedEventArgs> OnVideoFrameCaptured;

    private readonly List<Capture> captures = new List<Capture>();

    /// Frame width in pixels (of the first camera; all cameras must deliver the same size).
    public int Width { get; private set; }

    /// Frame height in pixels.
    public int Height { get; private set; }

    /// Frame rate of the first camera.
    public double FramesPerSecond { get; private set; }

    public DirectShowCamBase(int camIndex)
      : this(new int[] { camIndex })
    {
    }

    /// <summary>
    /// Opens the cameras with the given indices (positions in the list of video input devices)
    /// and starts capturing.
    /// </summary>
    public DirectShowCamBase(int[] camIndices)
    {
      DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
      try {
        for (int i = 0; i < camIndices.Length; ++i) {
          int camIndex = camIndices[i];
          if (camIndex < 0 || camIndex >= devices.Length)
            throw new ArgumentException(String.Format("Camera index should be in the range (0-{0})!", devices.Length - 1));

          Capture capture = new Capture(this, i, devices[camIndex]);
          captures.Add(capture);
          if (i == 0) {
            Width = capture.width;
            Height = capture.height;
            FramesPerSecond = capture.framesPerSecond;
          } else if (capture.width != Width || capture.height != Height) {
            throw new NotSupportedException(String.Format("Camera {0} delivers {1}x{2} frames, camera {3} {4}x{5}: all cameras should have the same frame size!",
              camIndex, capture.width, capture.height, camIndices[0], Width, Height));
          }
        }
        foreach (Capture capture in captures)
          Marshal.ThrowExceptionForHR(capture.control.Run());
      } catch {
        Dispose();
        throw;
      }
    }

    private void RaiseVideoFrameCaptured(int camIndex, IntPtr data, int bytes, double sampleTime)
    {
      EventHandler<VideoFrameCapturedEventArgs> handler = OnVideoFrameCaptured;
      if (handler != null)
        handler(this, new VideoFrameCapturedEventArgs(this, camIndex, data, bytes, sampleTime));
    }

    /// <summary>
    /// Stops the capture graphs and frees the frame buffers.
    /// </summary>
    public override void Dispose()
    {
      foreach (Capture capture in captures)
        capture.Dispose();
      captures.Clear();
      base.Dispose();
    }

    /// <summary>
    /// The capture graph of one camera; the sample grabber calls BufferCB with each frame.
    /// </summary>
    private sealed class Capture : ISampleGrabberCB, IDisposable
    {
      private readonly DirectShowCamBase owner;
      private readonly int camIndex;
      private readonly IGraphBuilder graph;
      private readonly IBaseFilter source;
      private readonly ISampleGrabber grabber;
      internal readonly IMediaControl control;
      internal readonly int width, height;
      internal readonly double framesPerSecond;
      private IntPtr frame = IntPtr.Zero;
      private int frameBytes;

      public Capture(DirectShowCamBase owner, int camIndex, DsDevice device)
      {
        this.owner = owner;
        this.camIndex = camIndex;
        graph = (IGraphBuilder)new FilterGraph();
        ICaptureGraphBuilder2 builder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
        try {
          Marshal.ThrowExceptionForHR(builder.SetFiltergraph(graph));

          Guid iid = typeof(IBaseFilter).GUID;
          object filter;
          device.Mon.BindToObject(null, null, ref iid, out filter);
          source = (IBaseFilter)filter;
          Marshal.ThrowExceptionForHR(graph.AddFilter(source, device.Name));

          grabber = (ISampleGrabber)new SampleGrabber();
          AMMediaType media = new AMMediaType { majorType = MediaType.Video, subType = MediaSubType.RGB24, formatType = FormatType.VideoInfo };
          Marshal.ThrowExceptionForHR(grabber.SetMediaType(media));
          Marshal.ThrowExceptionForHR(graph.AddFilter((IBaseFilter)grabber, "Grabber"));
          Marshal.ThrowExceptionForHR(builder.RenderStream(PinCategory.Capture, MediaType.Video, source, null, (IBaseFilter)grabber));

          // The connected format gives the frame size and rate the camera settled on.
          media = new AMMediaType();
          Marshal.ThrowExceptionForHR(grabber.GetConnectedMediaType(media));
          VideoInfoHeader header = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
          DsUtils.FreeAMMediaType(media);
          width = header.BmiHeader.Width;
          height = System.Math.Abs(header.BmiHeader.Height);
          framesPerSecond = header.AvgTimePerFrame > 0 ? 1e7 / header.AvgTimePerFrame : 0;

          Marshal.ThrowExceptionForHR(grabber.SetBufferSamples(false));
          Marshal.ThrowExceptionForHR(grabber.SetCallback(this, 1));
          control = (IMediaControl)graph;
        } catch {
          Dispose();
          throw;
        } finally {
          Marshal.ReleaseComObject(builder);
        }
      }

      /// <summary>
      /// Not called: SetCallback(this, 1) selects BufferCB. Releases the sample it is given.
      /// </summary>
      public int SampleCB(double sampleTime, IMediaSample sample)
      {
        Marshal.ReleaseComObject(sample);
        return 0;
      }

      /// <summary>
      /// Copies the frame into this camera's buffer (the grabber's own buffer is only valid during
      /// the call) and raises OnVideoFrameCaptured with it.
      /// </summary>
      public int BufferCB(double sampleTime, IntPtr buffer, int bufferLength)
      {
        if (frameBytes < bufferLength) {
          if (frame != IntPtr.Zero)
            Marshal.FreeHGlobal(frame);
          frame = Marshal.AllocHGlobal(bufferLength);
          frameBytes = bufferLength;
        }
        unsafe {
          Buffer.MemoryCopy(buffer.ToPointer(), frame.ToPointer(), frameBytes, bufferLength);
        }
        owner.RaiseVideoFrameCaptured(camIndex, frame, bufferLength, sampleTime);
        return 0;
      }

      public void Dispose()
      {
        if (control != null)
          control.Stop();
        foreach (object o in new object[] { grabber, source, graph })
          if (o != null)
            Marshal.ReleaseComObject(o);
        if (frame != IntPtr.Zero)
          Marshal.FreeHGlobal(frame);
        frame = IntPtr.Zero;
        frameBytes = 0;
      }
    }
  }
}
