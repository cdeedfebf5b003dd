using System;
using System.IO;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine.Devices;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The Hyperion engine as --dev=FILE.device.xml builds it: DeviceConfigManager reads the device
	/// XML of examples/ and the engine runs an element-wise operation.
	/// </summary>
	public class HyperionEngineTests
	{
		static string Example(string name)
		{
			string dir = Path.GetDirectoryName(typeof(HyperionEngineTests).Assembly.Location);
			while (!Directory.Exists(Path.Combine(dir, "examples")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir, "examples", name);
		}

		static RuntimeSettings Settings()
		{
			RuntimeSystem.Initialize();
			return new RuntimeSettings { TypeEnvironment = new Quasar.TypeSystem.TypeEnvironment() };
		}

		static double[] AddOnEngine(IComputationEngine engine)
		{
			var stack = engine.EvaluationStack;
			stack.Push(new QValue(QValue.Types.QVT_MATRIX, engine.MatrixFactory.New(AllocationFlags.None, new[] { 1f, 2f, 3f, 4f }, 1, 4)));
			stack.Push(new QValue(QValue.Types.QVT_MATRIX, engine.MatrixFactory.New(AllocationFlags.None, new[] { 10f, 20f, 30f, 40f }, 1, 4)));
			engine.Process(Quasar.Compiler.OperatorTypes.OP_ADD);
			var m = (Matrix)stack.PopValue();
			var r = new double[m.numel];
			for (int i = 0; i < r.Length; i++)
				r[i] = m[i];
			return r;
		}

		[Fact]
		public void CpuDeviceConfigRunsAVectorAdd()
		{
			var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Example("cpu.device.xml"), Settings());
			Assert.Equal(new double[] { 11, 22, 33, 44 }, AddOnEngine(engine));
		}

		[Fact]
		public void OpenCLDeviceConfigRunsAVectorAdd()
		{
			var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Example("opencl.device.xml"), Settings());
			Assert.Equal(new double[] { 11, 22, 33, 44 }, AddOnEngine(engine));
		}
	}
}
