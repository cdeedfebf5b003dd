using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// File and module location, platform detection and program argument conversion of
	/// RuntimeSystem (the rules the command line and the core library rely on), and the references
	/// that object members hold.
	/// </summary>
	[Collection("GTK")]
	public class RuntimeSystemTests : IDisposable
	{
		readonly string dir;

		public RuntimeSystemTests()
		{
			dir = Path.Combine(Path.GetTempPath(), "quasar-rt-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			RuntimeSystem.DebuggingDirectory = null;
			Directory.Delete(dir, true);
		}

		[Fact]
		public void PlatformIsDetected()
		{
			var expected = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimeSystem.Platforms.Windows :
				RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimeSystem.Platforms.MacOS : RuntimeSystem.Platforms.Unix;
			Assert.Equal(expected, RuntimeSystem.Platform);
		}

		[Fact]
		public void NativeDllExtensionCarriesBitsAndPrecision()
		{
			string ext = RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix ? ".so" : RuntimeSystem.Platform == RuntimeSystem.Platforms.MacOS ? ".dylib" : ".dll";
			Assert.Equal("." + (8 * IntPtr.Size) + ext, RuntimeSystem.GetNativeDllExtension(ScalarTypes.Single));
			Assert.Equal("." + (8 * IntPtr.Size) + "D" + ext, RuntimeSystem.GetNativeDllExtension(ScalarTypes.Double));
		}

		[Fact]
		public void LocateFileSearchesTheProgramDirectory()
		{
			File.WriteAllText(Path.Combine(dir, "data.csv"), "1,2");
			RuntimeSystem.DebuggingDirectory = dir;

			string file = "data.csv";
			var searched = new List<string>();
			RuntimeSystem.LocateFileDirs foundIn;
			Assert.True(RuntimeSystem.LocateFile(ref file, ref searched, RuntimeSystem.LocateFileDirs.All, out foundIn));
			Assert.Equal(Path.Combine(dir, "data.csv"), file);
			Assert.Equal(RuntimeSystem.LocateFileDirs.StartupDirectory, foundIn);
		}

		[Fact]
		public void LocateFileReportsWhereItLooked()
		{
			string file = "no-such-file-" + Guid.NewGuid().ToString("N") + ".txt";
			string searched = null;
			Assert.False(RuntimeSystem.LocateFile(ref file, ref searched));
			Assert.Contains(RuntimeSystem.GetAssemblyDir(), searched.Split('\n'));
		}

		[Fact]
		public void LocateFileHonoursTheSelectedDirectories()
		{
			File.WriteAllText(Path.Combine(dir, "only-here.txt"), "x");
			RuntimeSystem.DebuggingDirectory = dir;

			string file = "only-here.txt";
			var searched = new List<string>();
			RuntimeSystem.LocateFileDirs foundIn;
			Assert.False(RuntimeSystem.LocateFile(ref file, ref searched, RuntimeSystem.LocateFileDirs.AssemblyDirectory, out foundIn));
			Assert.Equal(RuntimeSystem.LocateFileDirs.None, foundIn);
		}

		[Fact]
		public void ResolveModuleFindsModulesAndThrowsWhenAsked()
		{
			File.WriteAllText(Path.Combine(dir, "mymodule.q"), "function [] = main()\nendfunction");
			RuntimeSystem.DebuggingDirectory = dir;

			Assert.Equal(Path.Combine(dir, "mymodule.q"), RuntimeSystem.ResolveModule(null, "mymodule.q"));
			Assert.Null(RuntimeSystem.ResolveModule(null, "missing-module.q"));
			Assert.Throws<FileNotFoundException>(() => RuntimeSystem.ResolveModule(null, "missing-module.q", true));
		}

		[Fact]
		public void OsAgnosticPathsSplitOnBothSeparators()
		{
			Assert.Equal("b.q", RuntimeSystem.GetFileName(@"c:\a\b.q", true));
			Assert.Equal("c:\\a", RuntimeSystem.GetDirectoryName(@"c:\a\b.q", true));
			Assert.Equal("b.q", RuntimeSystem.GetFileName("/a/b.q", true));
		}

		/// <summary>
		/// An object member assigned the object it already holds, whose only reference is that member,
		/// keeps it: the object was released (and disposed, releasing what it holds) before it got its
		/// new reference.
		/// </summary>
		[Fact]
		public void ObjectMemberAssignedItsOwnValueKeepsIt()
		{
			var m = new Quasar.Computations.Math.Matrix(typeof(float), 3);
			var inner = new QObject();
			inner["m"] = new QValue(QValue.Types.QVT_MATRIX, m);
			m.Release();
			var outer = new QObject();
			outer["inner"] = new QValue(inner);
			inner.Release();

			outer["inner"] = outer["inner"];
			Assert.Equal("ref count: 1", m.DebugInfoToString(false));
		}

		[Fact]
		public void DeserializedSinglePrecisionMatricesTakeTheEngineFloatType()
		{
			var settings = new RuntimeSettings { TypeEnvironment = new TypeEnvironment { ScalarType = ScalarTypes.Double } };
			var ce = RuntimeSystem.CreateComputationEngine(RuntimeSystem.ComputationPreference.CPU, settings);
			var stored = new QValue(QValue.Types.QVT_MATRIX, new Matrix(new[] { 1.5f, -2.25f }, 1, 2));
			var m = (Matrix)new GraphSerializer(ce, GraphSerializer.Modes.Deserialize).Process(stored).value;
			Assert.Equal(typeof(double), m.elemType);
			Assert.Equal(new double[] { 1.5, -2.25 }, new[] { m[0], m[1] });
		}

		[Fact]
		public void ProgramArgumentsBecomeNumbersOrStrings()
		{
			var args = RuntimeSystem.GetProgramArguments(new[] { "12.5", "image.png", "-3" });
			Assert.Equal(QValue.Types.QVT_SCALAR, args[0].type);
			Assert.Equal(12.5, (double)args[0].value);
			Assert.Equal(QValue.Types.QVT_STRING, args[1].type);
			Assert.Equal("image.png", (string)args[1].value);
			Assert.Equal(-3.0, (double)args[2].value);
		}
	}
}
