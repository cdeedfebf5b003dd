using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// Starts the project's programs under Mono as a user does, from the test output folder where the
	/// build copies them. Each process gets a HOME of its own (a fresh temporary one unless the test
	/// hands one in), so programs that start at the same moment never read each other's half-written
	/// ~/.config/Quasar files, and the configuration comes from this build.
	/// </summary>
	static class Programs
	{
		internal static readonly string BinDir = Path.GetDirectoryName(typeof(Programs).Assembly.Location);

		/// <summary>A file of examples/, found in a folder above the test output.</summary>
		internal static string Example(string name)
		{
			string dir = BinDir;
			while (!File.Exists(Path.Combine(dir, "examples", name)))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir, "examples", name);
		}

		/// <summary>A fresh temporary folder.</summary>
		internal static string NewDir(string prefix = "quasar-")
		{
			string dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>How `mono args` (or `file args`) starts in dir with the given HOME, the assemblies of bin/ on MONO_PATH and
		/// bin/ as the Quasar installation (QUASAR_PATH), the output redirected.</summary>
		internal static ProcessStartInfo StartInfo(string args, string dir, string home, string moduleDir = null, string file = "mono")
		{
			var psi = new ProcessStartInfo(file, args)
			{
				WorkingDirectory = dir, UseShellExecute = false,
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
			};
			psi.EnvironmentVariables["HOME"] = home;
			psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
			psi.EnvironmentVariables.Remove("XDG_CACHE_HOME");
			psi.EnvironmentVariables["MONO_PATH"] = BinDir;
			psi.EnvironmentVariables["QUASAR_PATH"] = BinDir;
			if (moduleDir != null)
				psi.EnvironmentVariables["QUASAR_MODULE_DIR"] = moduleDir;
			return psi;
		}

		internal static Process Start(string args, string dir, string home, string moduleDir = null, string file = "mono")
		{
			return Process.Start(StartInfo(args, dir, home, moduleDir, file));
		}

		/// <summary>Runs `mono args` in dir (HOME: home, or a fresh folder when null) and returns stdout and stderr.</summary>
		internal static string Mono(string args, string dir, out int exitCode, string home = null, string moduleDir = null)
		{
			return Run("mono", args, dir, out exitCode, home, moduleDir);
		}

		/// <summary>Runs `file args` (a compiler, a native program) as Mono above.</summary>
		internal static string Run(string file, string args, string dir, out int exitCode, string home = null, string moduleDir = null)
		{
			string own = home == null ? NewDir("quasar-home-") : null;
			try
			{
				using (var p = Start(args, dir, home ?? own, moduleDir, file))
				{
					p.StandardInput.Close();
					var err = p.StandardError.ReadToEndAsync();
					var output = p.StandardOutput.ReadToEndAsync();
					bool exited = p.WaitForExit(300000);
					if (!exited)
						p.Kill();   // a test that hangs still ends
					Assert.True(exited, file + " " + args + " did not finish");
					exitCode = p.ExitCode;
					return (output.Result + err.Result).Replace("\r\n", "\n");
				}
			}
			finally
			{
				if (own != null)
					Directory.Delete(own, true);
			}
		}

		/// <summary>Runs `Quasar.exe args` in dir, as Mono does.</summary>
		internal static string Quasar(string args, string dir, out int exitCode, string home = null, string moduleDir = null)
		{
			return Mono("\"" + Path.Combine(BinDir, "Quasar.exe") + "\" " + args, dir, out exitCode, home, moduleDir);
		}

		internal static string Quasar(string args, string dir, string home = null)
		{
			return Quasar(args, dir, out _, home);
		}
	}
}
