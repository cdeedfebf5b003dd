using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// C/C++ code with Quasar, as the README shows it on the examples: a program imports a C++
	/// source module and a native module built from C++ on the host API (bin/include/quasar_host.h),
	/// and a C++ program hosts the runtime through the same header.
	/// </summary>
	[Collection("native host programs")]
	public class NativeModuleTests : IClassFixture<NativeModuleTests.HostProgram>
	{
		static readonly string Include = Path.Combine(Programs.BinDir, "include");
		static readonly string HostSources = string.Join(" ",
			new[] { "quasar_host.cpp", "quasar_dsl.cpp", "char16_string.c" }.Select(f => "\"" + Path.Combine(Include, f) + "\""));

		readonly HostProgram host;

		public NativeModuleTests(HostProgram host)
		{
			this.host = host;
		}

		/// <summary>A fresh folder with the given files of examples/.</summary>
		static string WithExamples(params string[] names)
		{
			string dir = Programs.NewDir("quasar-native-");
			foreach (string name in names)
				File.Copy(Programs.Example(name), Path.Combine(dir, name));
			return dir;
		}

		static string Run(string file, string args, string dir, int expectedExitCode = 0)
		{
			string output = Programs.Run(file, args, dir, out int exitCode);
			Assert.True(exitCode == expectedExitCode, file + " " + args + ":\n" + output);
			return output;
		}

		/// <summary>examples/native_host.cpp built once, with Mono embedded.</summary>
		public sealed class HostProgram : IDisposable
		{
			public readonly string Dir = WithExamples("native_host.cpp", "square.q");

			public HostProgram()
			{
				string mono = Run("pkg-config", "--cflags --libs mono-2", Dir).Trim();
				Run("g++", $"-std=c++17 -I \"{Include}\" native_host.cpp {HostSources} {mono} -o native_host", Dir);
			}

			public void Dispose()
			{
				Directory.Delete(Dir, true);
			}
		}

		[Fact]
		public void CppSourceModuleKernelAndDeviceFunctionRun()
		{
			string dir = WithExamples("cpp_module.cpp", "use_cpp_module.q");
			try
			{
				string output = Programs.Quasar("use_cpp_module.q", dir);
				Assert.Contains("cube3(3) = 27", output);
				Assert.Contains("scaled: [10, 21, 32, 43]", output);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void NativeModuleDefinesItsFunctionInModuleInit()
		{
			string dir = WithExamples("native_module.cpp", "use_native_module.q");
			try
			{
				Run("g++", $"-std=c++17 -shared -fPIC -I \"{Include}\" native_module.cpp {HostSources} -o native_module.so", dir);
				string output = Programs.Quasar("use_native_module.q", dir, out int exitCode);
				Assert.Contains("triple(4) = 12", output);
				Assert.Equal(0, exitCode);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void CppProgramLoadsAModuleAndCallsItsFunction()
		{
			Assert.Contains("square(7) = 49", Run(Path.Combine(host.Dir, "native_host"), "square.q", host.Dir));
		}

		[Fact]
		public void MissingModuleIsReportedByName()
		{
			string output = Run(Path.Combine(host.Dir, "native_host"), "missing.q", host.Dir, 1);
			Assert.Contains("LoadSourceModule(missing.q) failed: Module 'missing.q' not found!", output);
		}

		/// <summary>A C++ program whose call of an undefined function fails (it catches that) and that then calls a lambda of its own.</summary>
		const string LambdaAfterAFailedCall = @"#include ""quasar_host.h""
#include <cstdio>
using namespace quasar;
int main()
{
	try
	{
		IQuasarHost* host = IQuasarHost::Create(_T(""cpu""));
		try { host->FunctionCall(_T(""no_such_function""), 1.0); }
		catch (const quasar::exception&) { std::printf(""no_such_function failed\n""); }
		Function twice = Function::CreateLambda(Type(_T(""[scalar -> scalar]"")), std::function<double(double)>([](double x) { return 2 * x; }));
		std::printf(""twice(4) = %g\n"", twice(4.0).ToDouble());
		delete host;
	}
	catch (const quasar::exception& e)
	{
		std::printf(""%s\n"", e.what());
		return 1;
	}
	return 0;
}
";

		/// <summary>The error of an earlier failed call is not taken for an error of the lambda.</summary>
		[Fact]
		public void CppLambdaRunsAfterAFailedCall()
		{
			string dir = Programs.NewDir("quasar-native-");
			try
			{
				File.WriteAllText(Path.Combine(dir, "lambda_host.cpp"), LambdaAfterAFailedCall);
				string mono = Run("pkg-config", "--cflags --libs mono-2", dir).Trim();
				Run("g++", $"-std=c++17 -I \"{Include}\" lambda_host.cpp {HostSources} {mono} -o lambda_host", dir);
				string output = Run(Path.Combine(dir, "lambda_host"), "", dir);
				Assert.Contains("no_such_function failed", output);
				Assert.Contains("twice(4) = 8", output);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
