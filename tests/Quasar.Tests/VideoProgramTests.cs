using System.IO;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The video module as a program uses it (Quasar.exe on a .q program, see ModuleProgramTests):
	/// a small video is written with vidsave/vidwriteframe, then opened, read, seeked and read again.
	/// </summary>
	public class VideoProgramTests
	{
		static readonly string Examples = Path.Combine(Path.GetDirectoryName(typeof(VideoProgramTests).Assembly.Location), "..", "..", "..", "examples");

		[Fact]
		public void VideoIsWrittenOpenedReadAndSeeked()
		{
			string output = ModuleProgramTests.Run(File.ReadAllText(Path.Combine(Examples, "video_roundtrip.q")));
			Assert.Contains("cameras: 0", output);
			Assert.Contains("opened: 64x48, 10 frames, codec png", output);
			Assert.Contains("frames read: 10", output);
			Assert.Contains("after seek: 1, pts 0.5, frame [48, 64, 3], pixels 100 250", output);
		}

		[Fact]
		public void FrameOfTheWrongElementTypeIsRefused()
		{
			string output = ModuleProgramTests.Run(@"import ""Quasar.Video.dll""
out = vidsave(""e.avi"", {encoder:=""png"", frame_width:=8, frame_height:=8, avg_frame_rate:=10, video_bit_rate:=100000})
vidwriteframe(out, 0, zeros(8, 8, 3))
");
			Assert.Contains("(vidwriteframe) Third argument should be an uint8 matrix with 3 color components!", output);
		}

		[Fact]
		public void MissingFileAndNonStreamAreReported()
		{
			Assert.Contains("(vidopen) Could not find video file 'missing.avi'", ModuleProgramTests.Run("import \"Quasar.Video.dll\"\nst = vidopen(\"missing.avi\")\n"));
			Assert.Contains("(vidreadframe) Video stream expected as argument!", ModuleProgramTests.Run("import \"Quasar.Video.dll\"\nvidreadframe(3)\n"));
		}
	}
}
