using System.IO;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The command line (Quasar.exe, Program.Main) as a user starts it: under Mono, from the test's
	/// output folder, where the build copies Quasar.exe and the runtime beside the tests.
	/// </summary>
	public class CommandLineTests
	{
		[Fact]
		public void CompilesAndRunsAProgramOnTheCpu()
		{
			string file = Path.Combine(Path.GetTempPath(), "quasar_cli_test.q");
			File.WriteAllText(file, "function y = square(x)\n    y = x * x\nend\n\nfunction [] = main()\n    print \"Hello from Quasar!\"\n    print \"square(7) = \", square(7)\nend\n");
			int exitCode;
			string output = Programs.Quasar("\"" + file + "\"", Path.GetTempPath(), out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("Hello from Quasar!", output);
			Assert.Contains("square(7) = 49", output);
			// The output argument y of square is local to it (no warning of a non-local variable).
			Assert.DoesNotContain("Warning: variable name", output);
		}

		[Fact]
		public void CodeAttributesWithKeyedArgumentsCompileAndRun()
		{
			// name=value is a named parameter: read by the compiler (a number here) and passed to
			// the runtime API at run time (author at global scope).
			string file = Path.Combine(Path.GetTempPath(), "quasar_cli_attr.q");
			File.WriteAllText(file, "function y = f(x)\n    {!cuda_launch_bounds max_threads_per_block=256}\n    y = x + 1\nend\n{!author name=\"me\"}\nprint \"f(2) = \", f(2)\n");
			int exitCode;
			string output = Programs.Quasar("\"" + file + "\"", Path.GetTempPath(), out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("f(2) = 3", output);
		}

		[Fact]
		public void HelpVersionAndMissingProgram()
		{
			int exitCode;
			Assert.Contains("--compile_only", Programs.Quasar("--help", Path.GetTempPath(), out exitCode));
			Assert.Contains("CUDA: no device found", Programs.Quasar("--version", Path.GetTempPath(), out exitCode));
			Programs.Quasar("--cpu", Path.GetTempPath(), out exitCode);
			Assert.NotEqual(0, exitCode);
		}

		[Fact]
		public void VariadicLibraryFunctionsTakeArguments()
		{
			// plot and local_threads take params QValue[]: their function type has no inputs and
			// the variadic flag, so any argument count compiles and the return type is kept.
			string file = Path.Combine(Path.GetTempPath(), "quasar_cli_varargs.q");
			File.WriteAllText(file, "x = linspace(0,1,8)\np = plot(x, x.^2, \"r\")\np.title = \"t\"\nt = local_threads(2)\n");
			int exitCode;
			string output = Programs.Quasar("--compile_only \"" + file + "\"", Path.GetTempPath(), out exitCode);
			Assert.Equal(0, exitCode);
			Assert.DoesNotContain("Invalid number of arguments", output);
		}
	}
}
