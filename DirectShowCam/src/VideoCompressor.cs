/*
 * Plain settings holders for a video and an audio compressor device; defaults include 320 x 240
 * video at 30 frames per second.
 */
using DirectShowLib;

namespace DirectShowCam
{
  public class VideoCompressor
  {
    public DsDevice device;
    public int bitRate = 100000;
    public int frameWidth = 320;
    public int frameHeight = 240;
    public int fps = 30;
    public double secsPerKeyFrame = 8.0;
    public int quality = 100;
  }


  public class AudioCompressor
  {
    public DsDevice device;
    public int bitRate = 128000;
  }
}
