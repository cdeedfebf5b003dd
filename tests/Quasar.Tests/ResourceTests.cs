using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The image viewer and plot window (imshow, plot) and a UI form with an OpenGL display, opened
	/// by examples/gui_windows.q on the UI tests' display: they load their icons by resource name,
	/// and a name missing from the assembly prints "... is not a valid resource name". Quasar.exe
	/// keeps running while windows are open, so the test ends it once the program has printed.
	/// </summary>
	[Collection("GTK")]
	public class ResourceTests
	{
		[Fact]
		public void WindowsFindTheirIcons()
		{
			UiThread.Start();
			string bin = Path.GetDirectoryName(typeof(ResourceTests).Assembly.Location);
			string prog = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "examples", "gui_windows.q"));
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "Quasar.exe") + "\" \"" + prog + "\"")
			{
				WorkingDirectory = Path.GetTempPath(), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			};
			using (var p = Process.Start(psi))
			{
				var err = p.StandardError.ReadToEndAsync();
				string output = "", line;
				while ((line = p.StandardOutput.ReadLine()) != null && !line.Contains("windows opened"))
					output += line + "\n";
				Thread.Sleep(2000);
				if (!p.HasExited)
					p.Kill();
				p.WaitForExit();
				Assert.True(line != null, "The program ended early:\n" + output + err.Result);
				Assert.DoesNotContain("not a valid resource", err.Result);
			}
		}
	}
}
