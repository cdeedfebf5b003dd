using System;
using System.IO;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The CIL back-end as the command line uses it: `Quasar.exe --make_exe` / `--make_lib` turn a
	/// program of examples/ into C#, compile it into an executable or a class library (.qlib) in a
	/// temporary folder, and the executable then runs under Mono on its own.
	/// </summary>
	public class BinaryOutputTests
	{
		static readonly string BinDir = Programs.BinDir;

		/// <summary>Runs mono with the arguments in dir (Quasar's assemblies on MONO_PATH) and returns stdout and stderr.</summary>
		static string Mono(string dir, string args)
		{
			return Programs.Mono(args, dir, out _);
		}

		/// <summary>Copies the example into a fresh folder as fileName, runs Quasar.exe there and hands the folder to check.</summary>
		static void InFolder(string example, string fileName, string quasarArgs, Action<string, string> check)
		{
			string dir = Programs.NewDir("quasar-cil-");
			try
			{
				File.Copy(Programs.Example(example), Path.Combine(dir, fileName));
				check(dir, Mono(dir, "\"" + Path.Combine(BinDir, "Quasar.exe") + "\" " + quasarArgs));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void ExecutableIsBuiltRunInProcessAndRunsOnItsOwn()
		{
			InFolder("example.q", "example.q", "--make_exe example.q", (dir, output) =>
			{
				Assert.Contains("Success! Output file: " + Path.Combine(dir, "example.exe"), output);
				Assert.Contains("square(7) = 49", output);
				string own = Mono(dir, "example.exe");
				Assert.Contains("Hello from Quasar!", own);
				Assert.Contains("square(7) = 49", own);
			});
		}

		[Fact]
		public void ClassLibraryIsImportedByAProgram()
		{
			InFolder("cil_library.q", "cil_library.q", "--make_lib cil_library.q", (dir, output) =>
			{
				Assert.True(File.Exists(Path.Combine(dir, "cil_library.qlib")), output);
				File.WriteAllText(Path.Combine(dir, "prog.q"), "import \"cil_library.qlib\"\nprint \"mycube(3) = \", mycube(3)\n");
				Assert.Contains("mycube(3) = 27", Mono(dir, "\"" + Path.Combine(BinDir, "Quasar.exe") + "\" prog.q"));

				// built and run from another folder: the executable finds the library it was built against
				string other = Programs.NewDir("quasar-cil-");
				try
				{
					string prog = Path.Combine(dir, "prog");
					Assert.Contains("mycube(3) = 27", Programs.Quasar("--make_exe \"" + prog + ".q\"", other));
					Assert.Contains("mycube(3) = 27", Mono(other, "\"" + prog + ".exe\""));
					File.Delete(Path.Combine(dir, "cil_library.qlib"));
					Assert.Contains("Module 'cil_library.qlib' not found", Mono(other, "\"" + prog + ".exe\""));
					Assert.Contains("Module 'cil_library.qlib' not found", Programs.Quasar("--make_exe \"" + prog + ".q\"", other));
				}
				finally
				{
					Directory.Delete(other, true);
				}
			});
		}

		[Fact]
		public void ExecutableWithACompiledLoopRunsOnItsOwn()
		{
			// a program named like a local of the generated Main, a typed global, a kernel loop, int * int in C#
			string dir = Programs.NewDir("quasar-cil-"), other = Programs.NewDir("quasar-cil-");
			try
			{
				File.WriteAllText(Path.Combine(dir, "args.q"), "function y = area(m : int, n : int)\n    k = m * n\n    y = k + 1\nend\n"
					+ "n : int = 5\nv = zeros(n)\nfor i = 0..n-1\n    v[i] = 3*i*i - 2*i + 1\nendfor\nprint v, \" area = \", area(6, 7)\n");
				Assert.Contains("[1, 2, 9, 22, 41] area = 43", Programs.Quasar("--make_exe args.q", dir));
				Assert.Contains("[1, 2, 9, 22, 41] area = 43", Mono(other, "\"" + Path.Combine(dir, "args.exe") + "\""));
			}
			finally
			{
				Directory.Delete(dir, true);
				Directory.Delete(other, true);
			}
		}

		[Fact]
		public void ExecutableUsesAModuleClass()
		{
			// qxmlnode() of Quasar.Xml.dll: the object knows its class (and the methods add, get, ...)
			InFolder("xml_roundtrip.q", "xml_roundtrip.q", "--make_exe xml_roundtrip.q", (dir, output) =>
			{
				string other = Programs.NewDir("quasar-cil-");
				try
				{
					foreach (string run in new[] { output, Mono(other, "\"" + Path.Combine(dir, "xml_roundtrip.exe") + "\"") })
					{
						Assert.Contains("item: item color: red", run);
						Assert.Contains("B = [1, 2, 3, 4.5]\nnumel: 4 last: 4.5", run.Replace("\r", ""));
					}
				}
				finally
				{
					Directory.Delete(other, true);
				}
			});
		}

		[Fact]
		public void ModuleObjectsArePassedAndReleasedInAnExecutable()
		{
			// {slices:=..., bitspersample:=8} is an untyped object for tiffwrite (a void function)
			InFolder("tiff_roundtrip.q", "tiff_roundtrip.q", "--make_exe tiff_roundtrip.q", (dir, output) =>
			{
				Assert.Contains("page 1: [3, 4] sum 250\npixels: 99 1 250 0", output.Replace("\r", ""));
				Assert.Contains("pixels: 99 1 250 0", Mono(dir, "tiff_roundtrip.exe"));
			});
			// `out = 0` releases the video stream (closing the file); n is a global scalar of a while loop
			InFolder("video_roundtrip.q", "video_roundtrip.q", "--make_exe video_roundtrip.q", (dir, output) =>
			{
				Assert.Contains("opened: 64x48, 10 frames, codec png\nframes read: 10", output.Replace("\r", ""));
				Assert.Contains("after seek: 1, pts 0.5, frame [48, 64, 3], pixels 100 250", output);
			});
		}

		[Fact]
		public void MainTakesItsArgumentFromTheCommandLine()
		{
			InFolder("cil_args.q", "cil_args.q", "--make_exe cil_args.q 21", (dir, output) =>
			{
				Assert.Contains("n * 2 = 42", output);
				Assert.Contains("n * 2 = 16", Mono(dir, "cil_args.exe 8"));
			});
			InFolder("cil_args.q", "cil_args.q", "--make_exe cil_args.q", (dir, output) =>
				Assert.Contains("Function `main`: wrong number of arguments (expected: 1, got 0)", output));
		}

		[Fact]
		public void ModuleNamedSystemIsNotBuilt()
		{
			InFolder("example.q", "system.q", "--make_exe system.q", (dir, output) =>
			{
				Assert.Contains("Cannot compile the System module to EXE", output);
				Assert.False(File.Exists(Path.Combine(dir, "system.exe")));
			});
		}
	}
}
