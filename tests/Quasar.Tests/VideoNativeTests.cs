using System;
using System.IO;
using System.Runtime.InteropServices;
using Quasar.Video;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The TNGVideoPlayer library (stubs/TNGVideoPlayer) under Quasar.Video's declarations: a small video is
	/// written with save_video/write_frame (lossless ffv1), then opened, read, seeked and read again.
	/// </summary>
	public class VideoNativeTests
	{
		const int W = 40, H = 30, N = 10, Fps = 10;

		static byte[] Frame(int k)
		{
			var f = new byte[H * W * 3];
			for (int y = 0; y < H; y++)
				for (int x = 0; x < W; x++)
				{
					int i = (y * W + x) * 3;
					f[i] = (byte)(x * 6); f[i + 1] = (byte)(y * 8); f[i + 2] = (byte)(k * 25);
				}
			return f;
		}

		static int Call(Func<IntPtr, int> f, byte[] data)
		{
			var hdl = GCHandle.Alloc(data, GCHandleType.Pinned);
			try { return f(hdl.AddrOfPinnedObject()); } finally { hdl.Free(); }
		}

		static string WriteVideo()
		{
			string file = Path.Combine(Path.GetTempPath(), "quasar-video-test-" + Guid.NewGuid().ToString("N") + ".mkv");
			var sa = new TNG_SaveVideoArgs { videoFileName = file, encoder_name = "ffv1", frame_width = W, frame_height = H, frame_rate = Fps, gop_size = 1, bits_per_color = 8 };
			sa.size = Marshal.SizeOf(typeof(TNG_SaveVideoArgs));
			Assert.True(TNGVideoPlayerAPI.save_video(ref sa) == 0, sa.errorMsg);
			for (int k = 0; k < N; k++)
			{
				var wa = new TNG_WriteFrameArgs { handle = sa.handle, dim1 = H, dim2 = W, dim3 = 3, pts = k / (double)Fps };
				wa.size = Marshal.SizeOf(typeof(TNG_WriteFrameArgs));
				Assert.True(Call(p => { wa.data = p; return TNGVideoPlayerAPI.write_frame(ref wa); }, Frame(k)) == 0, wa.errorMsg);
			}
			Assert.Equal(0, TNGVideoPlayerAPI.close_video(sa.handle));
			return file;
		}

		[Fact]
		public void WritesOpensReadsAndSeeksAVideo()
		{
			string file = WriteVideo();
			try
			{
				var oa = new TNG_OpenVideoArgs { videoFileName = file, codec_name = "", errorMsg = "" };
				oa.size = Marshal.SizeOf(typeof(TNG_OpenVideoArgs));
				Assert.True(TNGVideoPlayerAPI.open_video(ref oa) == 0, oa.errorMsg);
				Assert.Equal(W, oa.frame_width);
				Assert.Equal(H, oa.frame_height);
				Assert.Equal(W * H * 3, oa.frame_bytes);
				Assert.Equal("ffv1", oa.codec_name);
				Assert.Equal(N, oa.frame_count);
				Assert.Equal(Fps, oa.avg_frame_rate, 3);
				Assert.Equal(8, oa.bits_per_color);
				var buf = new byte[H * W * 3];
				var ra = new TNG_ReadFrameArgs { handle = oa.handle, dim1 = H, dim2 = W, dim3 = 3 };
				ra.size = Marshal.SizeOf(typeof(TNG_ReadFrameArgs));
				for (int k = 0; k < N; k++)
				{
					Assert.True(Call(p => { ra.data = p; return TNGVideoPlayerAPI.read_frame(ref ra); }, buf) == 0, ra.errorMsg);
					Assert.Equal(k / (double)Fps, ra.pts, 6);
					Assert.Equal(Frame(k), buf);
				}
				Assert.NotEqual(0, Call(p => { ra.data = p; return TNGVideoPlayerAPI.read_frame(ref ra); }, buf));
				Assert.StartsWith("read_and_decode failed", ra.errorMsg);

				// the packed layout reaches the same entry points
				var sa = new TNG_SeekFrameArgs_Pack1 { handle = oa.handle, pts = 0.5 };
				sa.size = Marshal.SizeOf(typeof(TNG_SeekFrameArgs_Pack1));
				Assert.True(TNGVideoPlayerAPI.seek_frame_pack1(ref sa) == 0, sa.errorMsg);
				var rp = new TNG_ReadFrameArgs_Pack1 { handle = oa.handle, dim1 = H, dim2 = W, dim3 = 3 };
				rp.size = Marshal.SizeOf(typeof(TNG_ReadFrameArgs_Pack1));
				Assert.True(Call(p => { rp.data = p; return TNGVideoPlayerAPI.read_frame_pack1(ref rp); }, buf) == 0, rp.errorMsg);
				Assert.Equal(0.5, rp.pts, 6);
				Assert.Equal(Frame(5), buf);
				Assert.Equal(0, TNGVideoPlayerAPI.close_video(oa.handle));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void ReportsMissingFilesAndCameras()
		{
			var oa = new TNG_OpenVideoArgs { videoFileName = "/nonexistent/video.mp4", codec_name = "", errorMsg = "" };
			oa.size = Marshal.SizeOf(typeof(TNG_OpenVideoArgs));
			Assert.NotEqual(0, TNGVideoPlayerAPI.open_video(ref oa));
			Assert.Contains("cannot open", oa.errorMsg);
			var names = new string[8];
			for (int i = 0; i < names.Length; i++) names[i] = new string('\0', 256);
			int count = names.Length;
			Assert.Equal(0, TNGVideoPlayerAPI.list_videoinput_devicenames(names, ref count, 256));
			Assert.Equal(Directory.GetFiles("/dev", "video*").Length, count);
		}
	}
}
