using System;
using System.IO;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The HLC++ back-end as the command line uses it: `Quasar.exe --transpile=prog.cpp prog.q` writes
	/// a program with functions, a loop, a matrix and a kernel as C++ (prog.cpp and prog.h) over the
	/// host API of bin/include, and `--make_native prog.q` also builds the native program prog.64
	/// beside it and runs it.
	/// </summary>
	public class TranspileTests
	{
		const string HostApiGap = "the host API of bin/include lacks the HLC++ part of quasar_dsl.h (CoreLib, IRuntimeControl, Function::DirectCall/CreateLambda, ...)";

		const string Program = @"function y = poly(x, a)
    y = a * x * x + 1
end

function [] = main()
    total = 0
    for i = 1..5
        total = total + poly(i, 2)
    end
    print ""total = "", total
    A = [[1, 2, 3], [4, 5, 6]]
    B = zeros(size(A))
    parallel_do(size(A), A, B, __kernel__ (A : mat, B : mat, pos : ivec2) -> B[pos] = 2 * A[pos] + 1)
    print ""B = "", B
    print ""sum(B) = "", sum(B)
end
";

		/// <summary>Writes prog.q into a fresh folder (also the home), runs Quasar.exe there and hands the folder and the output to check.</summary>
		static void InFolder(string quasarArgs, Action<string, string> check)
		{
			string dir = Programs.NewDir("quasar-hlcpp-");
			try
			{
				File.WriteAllText(Path.Combine(dir, "prog.q"), Program);
				check(dir, Programs.Quasar(quasarArgs, dir, dir));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact(Skip = HostApiGap)]
		public void TranspiledProgramCompilesWithGpp()
		{
			InFolder("--transpile=prog.cpp prog.q", (dir, output) =>
			{
				Assert.True(File.Exists(Path.Combine(dir, "prog.h")), output);
				string errors = Programs.Run("g++", "-std=c++17 -fopenmp -c -I \"" + Path.Combine(Programs.BinDir, "include") + "\" prog.cpp", dir, out int exitCode, dir);
				Assert.True(exitCode == 0, errors);
			});
		}

		[Fact(Skip = HostApiGap)]
		public void NativeProgramPrintsWhatTheInterpreterPrints()
		{
			InFolder("--make_native prog.q", (dir, output) =>
			{
				Assert.True(File.Exists(Path.Combine(dir, "prog.64")), output);
				string interpreted = Programs.Quasar("prog.q", dir, dir);
				foreach (var line in new[] { "total = 115", "B = [[ 3,  5,  7],\n [ 9, 11, 13]]", "sum(B) = 48" })
				{
					Assert.Contains(line, interpreted);
					Assert.Contains(line, output);
				}
			});
		}
	}
}
