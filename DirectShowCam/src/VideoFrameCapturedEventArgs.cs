using System;

namespace DirectShowCam
{
  /// <summary>
  /// Carries one captured frame. DataPointer is only a pointer into the capture buffer, so handlers
  /// that keep the frame must copy it themselves.
  /// </summary>
  public class VideoFrameCapturedEventArgs : EventArgs
  {
    /// Sample time, in seconds.
    public double SampleTime
    {
      get;
      private set;
    }

    /// The camera from which the data was captured.
    public DirectShowCamBase Source
    {
      get;
      private set;
    }

    /// Poiner to a buffer containing the uncompressed frame.
    public IntPtr DataPointer
    {
      get;
      private set;
    }

    /// Size of buffer pointed to by DataPointer.
    public int Bytes
    {
      get;
      private set;
    }

    /// Index of the camera from which the frame was captured.
    public int CamIndex
    {
      get;
      private set;
    }

    /// <summary>
    /// CamIndex is the position in the list of cameras being captured, and it is used to choose the
    /// per-camera frame buffer.
    /// </summary>
    public VideoFrameCapturedEventArgs(DirectShowCamBase source, int camIndex, IntPtr dataPointer, int bytes, double sampleTime)
    {
      this.Source      = source;
      this.DataPointer = dataPointer;
      this.Bytes       = bytes;
      this.CamIndex    = camIndex;
      this.SampleTime  = sampleTime;
    }
  }
}
