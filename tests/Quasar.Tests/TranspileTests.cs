using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The HLC++ back-end as the command line uses it: `Quasar.exe --transpile=prog.cpp prog.q` writes
	/// a program with functions, loops, a matrix and kernels (one with a closure, at the top level),
	/// a reduction loop (its closure field is the kernel's output), built-ins on small vectors,
	/// small vectors written by kernels (also an argument), matrix elements written on the host
	/// and ranges as C++ (prog.cpp and prog.h) over the host API
	/// of bin/include, and `--make_native prog.q` also builds the native program prog.64 beside it
	/// and runs it. The native programs start the
	/// runtime through the one file /tmp/quasar_init, as those of NativeModuleTests do.
	/// </summary>
	[Collection("native host programs")]
	public class TranspileTests
	{
		const string Program = @"function y = poly(x, a)
    y = a * x * x + 1
end

function y = filled(n : int)
    v = [0.0, 0.0, 0.0]
    parallel_do(3, v, __kernel__ (v : vec3, pos : int) -> v[pos] = pos * n)
    y = v
end

function y = doubled(v : vec3)
    for k = 0..2
        v[k] = 2 * v[k]
    end
    y = v
end

x = [1, 2, 3, 4]
scale = 10
for k = 0..numel(x)-1
    x[k] = x[k] + k
end
parallel_do(numel(x), x, __kernel__ (x : vec, pos : int) -> x[pos] = scale * x[pos])
print ""x = "", x
s = 0.0
for j = 0..numel(x)-1
    s += x[j]
end
print ""s = "", s, "", sum(ones(3)) = "", sum(ones(3))
d = [1.0, 2.0]
parallel_do(2, d, __kernel__ (d : vec2, pos : int) -> d[pos] += 5)
r = 1..3
print ""filled(2) = "", filled(2), "", d = "", d, "", x[1..2] = "", x[1..2], "", r = "", r
M = zeros(2, 3)
M[1, 0] = 5
M[1, 2] += 2
print ""doubled = "", doubled([1.0, 2.0, 3.0]), "", M[1, :] = "", M[1, :]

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

		/// <summary>A small vector written by a kernel with a closure (filled) and by += in a kernel (d), and ranges.</summary>
		const string Filled = "filled(2) = [0, 2, 4], d = [6, 7], x[1..2] = [30, 50], r = [1, 2, 3]";

		/// <summary>A vec3 argument written by the kernel of a for loop (doubled), and matrix elements written on the host.</summary>
		const string Written = "doubled = [2, 4, 6], M[1, :] = [5, 0, 2]";

		/// <summary>A C++ program that hosts the runtime and runs the transpiled module, then its main.</summary>
		const string HostMain = @"#include ""prog.h""
int main()
{
	using namespace quasar;
	IQuasarHost* host = IQuasarHost::Create(_T(""cpu""));
	CoreLib coreLib(host);
	IRuntimeControl runtimeCtl(host);
	quasar_impl::prog::prog_run(host, &coreLib, &runtimeCtl);
	host->FunctionCall(_T(""main""));
	delete host;
}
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

		/// <summary>The kernels of the C++ are handed to the runtime by their address (LoadKernelFunction).</summary>
		[Fact]
		public void TranspiledProgramRunsInACppHost()
		{
			InFolder("--transpile=prog.cpp prog.q", (dir, output) =>
			{
				Assert.True(File.Exists(Path.Combine(dir, "prog.h")), output);
				File.WriteAllText(Path.Combine(dir, "main.cpp"), HostMain);
				string include = Path.Combine(Programs.BinDir, "include");
				string hostSources = string.Join(" ", new[] { "quasar_host.cpp", "quasar_dsl.cpp", "char16_string.c" }.Select(f => "\"" + Path.Combine(include, f) + "\""));
				string mono = Programs.Run("pkg-config", "--cflags --libs mono-2", dir, out _, dir).Trim();
				string errors = Programs.Run("g++", $"-std=c++17 -fopenmp -rdynamic -I \"{include}\" prog.cpp main.cpp {hostSources} {mono} -o prog_host", dir, out int exitCode, dir);
				Assert.True(exitCode == 0, errors);
				string ran = Programs.Run(Path.Combine(dir, "prog_host"), "", dir, out _, dir);
				Assert.Contains("x = [10, 30, 50, 70]", ran);
				Assert.Contains("s = 160, sum(ones(3)) = 3", ran);
				Assert.Contains(Filled, ran);
				Assert.Contains(Written, ran);
				Assert.Contains("sum(B) = 48", ran);
			});
		}

		[Fact]
		public void NativeProgramPrintsWhatTheInterpreterPrints()
		{
			InFolder("--make_native prog.q", (dir, output) =>
			{
				Assert.True(File.Exists(Path.Combine(dir, "prog.64")), output);
				string interpreted = Programs.Quasar("prog.q", dir, dir);
				foreach (var line in new[] { "x = [10, 30, 50, 70]", "s = 160, sum(ones(3)) = 3", Filled, Written, "total = 115", "B = [[ 3,  5,  7],\n [ 9, 11, 13]]", "sum(B) = 48" })
				{
					Assert.Contains(line, interpreted);
					Assert.Contains(line, output);
				}
			});
		}
	}

	/// <summary>
	/// The HLC++ back-end compiling in-process, on a thread of the caller: it uses the runtime's global
	/// state, so it runs in the GTK collection, after the GTK thread has become the runtime's main thread.
	/// </summary>
	[Collection("GTK")]
	public class TranspileInProcessTests
	{
		/// <summary>
		/// A caller whose thread formats numbers with a decimal comma (de-DE) gets C++ with decimal
		/// points: the HLC++ back-end wrote the constant 2.5 of the host code, and the kernel
		/// generator the 1.25 of a kernel, as "2,5" and "1,25".
		/// </summary>
		[Fact]
		public void TranspiledConstantsKeepTheDecimalPointUnderACommaCulture()
		{
			Quasar.Compiler.CompilerSystem.Initialize();
			Quasar.RuntimeSystem.Initialize();
			string dir = Programs.NewDir("quasar-hlcpp-culture-");
			var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			try
			{
				File.WriteAllText(Path.Combine(dir, "prog.q"), "x = 2.5 * ones(4)\nparallel_do(4, x, __kernel__ (x : vec, pos : int) -> x[pos] = x[pos] * 1.25)\nprint x\n");
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
				var settings = new Quasar.Compiler.CompilerSettings { typeEnvironment = new Quasar.TypeSystem.TypeEnvironment(), computationPreference = Quasar.RuntimeSystem.ComputationPreference.CPU, KeepOutputInMemory = true };
				var compiler = new Quasar.Compiler.Compiler(settings, TextWriter.Null);
				var program = compiler.CompileFile(Path.Combine(dir, "prog.q"));
				var backend = (Quasar.Compiler.ICodeGeneratorBackend)Activator.CreateInstance(typeof(Quasar.Compiler.Compiler).Assembly.GetType("Quasar.Compiler.Backends.Cpp.HLCppBackend"), compiler, false, true, Path.Combine(dir, "prog.cpp"), ProfilingModes.None, null);
				new Quasar.Compiler.CodeGenerator(compiler, backend, Quasar.Compiler.CodeGeneratorTarget.SourceCode).Compile(program, Quasar.Compiler.ModuleTypes.SourceCodeModule);
				string cpp = File.ReadAllText(Path.Combine(dir, "prog.cpp"));
				Assert.Contains("2.5", cpp);
				Assert.Contains("1.25", cpp);
				Assert.DoesNotContain("2,5", cpp);
				Assert.DoesNotContain("1,25", cpp);
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
				Directory.Delete(dir, true);
			}
		}
	}
}
