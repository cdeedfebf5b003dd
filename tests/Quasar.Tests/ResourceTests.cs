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
			string home = Programs.NewDir();
			File.Copy(Programs.Example("gui_windows.q"), Path.Combine(home, "gui_windows.q"));
			// interpreted, and built into an executable that runs in-process (imshow through the engine)
			foreach (string args in new[] { "", "--make_exe " })
			using (var p = Programs.Start("\"" + Path.Combine(Programs.BinDir, "Quasar.exe") + "\" " + args + "gui_windows.q", home, home))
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
			Directory.Delete(home, true);
		}
	}
}
