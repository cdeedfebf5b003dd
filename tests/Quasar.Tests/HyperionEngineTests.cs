using System;
using System.IO;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Compiler;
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
			// the runtime's own route: NativeInterface loads Quasar.HyperionEngine by reflection
			var engine = QuasarHost.CreateHyperionComputationEngine(Example("cpu.device.xml"), Settings());
			Assert.IsType<Quasar.HyperionEngine.ComputationEngine>(engine);
			Assert.Equal(new double[] { 11, 22, 33, 44 }, AddOnEngine(engine));
		}

		[Fact]
		public void ConfigErrorsAreReported()
		{
			string file = Path.Combine(Path.GetTempPath(), "hyperion_bad.device.xml");
			File.WriteAllText(file, "<quasar><computation-engine><gpu-device /></computation-engine></quasar>");
			Assert.Contains("invalid element: <gpu-device>", Assert.Throws<ApplicationException>(() => DeviceConfigManager.CreateComputationEngineFromXmlConfig(file, Settings())).Message);
			File.WriteAllText(file, "<quasar><computation-engine><xilinx-device /></computation-engine></quasar>");
			Assert.Contains("no valid computation devices", Assert.Throws<ApplicationException>(() => DeviceConfigManager.CreateComputationEngineFromXmlConfig(file, Settings())).Message);
			File.WriteAllText(file, "<quasar><computation-engine><opencl-device type=\"*\" ordinal=\"99\" /></computation-engine></quasar>");
			Assert.Contains("Invalid device ordinal '99'", Assert.Throws<ApplicationException>(() => DeviceConfigManager.CreateComputationEngineFromXmlConfig(file, Settings())).Message);
			File.WriteAllText(file, "<quasar><engine /></quasar>");
			Assert.Throws<InvalidOperationException>(() => DeviceConfigManager.CreateComputationEngineFromXmlConfig(file, Settings()));
		}

		[Fact]
		public void OpenCLDeviceRunsAnElementwiseKernel()
		{
			var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Example("opencl.device.xml"), Settings());
			string file = Path.Combine(Path.GetTempPath(), "hyperion_vadd.cl");
			File.WriteAllText(file, "__kernel void vadd(__global void* closure, __global float* a, int na, __global float* b, int nb, __global float* c, int nc)\n" +
				"{ int i = get_global_id(0) + get_global_size(0) * (get_global_id(1) + get_global_size(1) * get_global_id(2)); if (i < nc) c[i] = a[i] + b[i]; }\n");
			Assert.True(engine.LoadModule(null, file, "hyperion_vadd", RegisterModuleFlags.RMF_NONE, null));
			var kernel = new QLambdaExpression(new FunctionDescriptor
			{
				functionType = Quasar.TypeSystem.FunctionTypes.KernelFunction, name = "vadd", symbol_name = "vadd",
				declaring_module = "hyperion_vadd", platformTargets = PlatformTargets.Generic_OpenCL,
				inArgs = new[] { new ArgumentDecl("a", Quasar.TypeSystem.QTypeInfo.Vec) { typeId = KTypeId.vec },
					new ArgumentDecl("b", Quasar.TypeSystem.QTypeInfo.Vec) { typeId = KTypeId.vec },
					new ArgumentDecl("c", Quasar.TypeSystem.QTypeInfo.Vec) { typeId = KTypeId.vec } },
				outArgs = new ArgumentDecl[0]
			}, null, null);
			var f = engine.MatrixFactory;
			var c = f.Alloc(AllocationFlags.None, typeof(float), 1, 4);
			engine.ParallelDo(new QValue(4.0), new QValue(QValue.Types.QVT_MATRIX, f.New(AllocationFlags.None, new[] { 1f, 2f, 3f, 4f }, 1, 4)),
				new QValue(QValue.Types.QVT_MATRIX, f.New(AllocationFlags.None, new[] { 10f, 20f, 30f, 40f }, 1, 4)), new QValue(QValue.Types.QVT_MATRIX, c), new QValue(kernel));
			engine.Synchronize();
			c.BeginRead();
			Assert.Equal(new double[] { 11, 22, 33, 44 }, new[] { c[0], c[1], c[2], c[3] });
		}
	}
}
