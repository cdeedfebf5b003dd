using System;
using System.IO;
using System.Linq;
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
	/// XML of examples/ and the engine runs an element-wise operation. (Runtime globals: one
	/// collection with the other tests that set them.)
	/// </summary>
	[Collection("GTK")]
	public class HyperionEngineTests
	{
		static RuntimeSettings Settings()
		{
			RuntimeSystem.Initialize();
			return new RuntimeSettings { TypeEnvironment = new Quasar.TypeSystem.TypeEnvironment() };
		}

		/// <summary>
		/// Runs --install=hyperion in a new folder (the program folder) with the library source and
		/// a home folder inside it, which then holds opencl0.device.xml; returns the folder.
		/// </summary>
		static string InstallInNewFolder(out string home)
		{
			string dir = Programs.NewDir("hyperion-");
			home = Path.Combine(dir, "home");
			Directory.CreateDirectory(home);
			File.Copy(Path.Combine(Programs.BinDir, "Library", "compact_core.q"), Path.Combine(dir, "compact_core.q"));
			Assert.Contains("Created v2 OpenCL engine 0 (", Programs.Quasar("--install=hyperion", dir, home));
			return dir;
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
		public void HostOnACpuDeviceConfigRunsElementwiseOperations()
		{
			// the native interface's route: QuasarHost loads Quasar.HyperionEngine by reflection
			var host = QuasarHost.Create(Programs.Example("cpu.device.xml"), false, Quasar.TypeSystem.ScalarTypes.Single, false);
			Assert.IsType<Quasar.HyperionEngine.ComputationEngine>(host.ComputationEngine);
			QValue[] r;
			host.FunctionCall("abs", new[] { host.CreateVector(Quasar.TypeSystem.QTypeInfo.Scalar, new[] { -1f, 2f, -3f }) }, out r);
			var m = (Matrix)r[0].value;
			m.BeginRead();
			Assert.Equal(new double[] { 1, 2, 3 }, new[] { m[0], m[1], m[2] });
			Assert.Equal(new double[] { 11, 22, 33, 44 }, AddOnEngine(host.ComputationEngine));
			Assert.True(host.Dispose());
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

		/// <summary>Loads module file (a kernel "vadd" for the given platform) and runs c = a + b with parallel_do.</summary>
		static double[] ParallelVectorAdd(IComputationEngine engine, string file, PlatformTargets target)
		{
			Assert.True(engine.LoadModule(null, file, Path.GetFileNameWithoutExtension(file), RegisterModuleFlags.RMF_NONE, null));
			var kernel = new QLambdaExpression(new FunctionDescriptor
			{
				functionType = Quasar.TypeSystem.FunctionTypes.KernelFunction, name = "vadd", symbol_name = "vadd",
				declaring_module = Path.GetFileNameWithoutExtension(file), platformTargets = target,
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
			return new[] { c[0], c[1], c[2], c[3] };
		}

		[Fact]
		public void CpuDeviceRunsANativeElementwiseKernel()
		{
			// the CPU device's kernel convention: closure, one struct {data, length} per vector,
			// then grid and block dimensions and the thread count
			string dir = Path.Combine(Path.GetTempPath(), "hyperion-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "vadd.c"), "typedef struct { float* p; int n; } vec; typedef struct { int a, b, c; } ivec3;\n" +
				"void vadd(void* closure, vec a, vec b, vec c, ivec3 grid, ivec3 blk, int nthreads)\n" +
				"{ int n = grid.a * blk.a * grid.b * blk.b * grid.c * blk.c; for (int i = 0; i < n && i < c.n; i++) c.p[i] = a.p[i] + b.p[i]; }\n");
			var gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", "-shared -fPIC -o hyperion_vadd.64.so vadd.c") { WorkingDirectory = dir, UseShellExecute = false });
			gcc.WaitForExit();
			Assert.Equal(0, gcc.ExitCode);
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("cpu.device.xml"), Settings()))
				Assert.Equal(new double[] { 11, 22, 33, 44 }, ParallelVectorAdd(engine, Path.Combine(dir, "hyperion_vadd.so"), PlatformTargets.CPU));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void OpenCLDeviceRunsAnElementwiseKernel()
		{
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("opencl.device.xml"), Settings()))
			{
				string file = Path.Combine(Path.GetTempPath(), "hyperion_vadd.cl");
				File.WriteAllText(file, "__kernel void vadd(__global void* closure, __global float* a, int na, __global float* b, int nb, __global float* c, int nc)\n" +
					"{ int i = get_global_id(0) + get_global_size(0) * (get_global_id(1) + get_global_size(1) * get_global_id(2)); if (i < nc) c[i] = a[i] + b[i]; }\n");
				Assert.Equal(new double[] { 11, 22, 33, 44 }, ParallelVectorAdd(engine, file, PlatformTargets.Generic_OpenCL));
			}
		}

		[Fact]
		public void CoreLibrarySourceCompiles()
		{
			// its reductions call typed functions: type reconstruction of such a call unwraps lazy
			// constraint expressions
			string output = Programs.Quasar("--compile_only \"" + Path.Combine(Programs.BinDir, "Library", "compact_core.q") + "\"", Path.GetTempPath());
			Assert.Contains("Compilation of", output);
			Assert.DoesNotContain("error", output);
		}

		[Fact]
		public void InstalledEngineRunsAProgramWithTheCoreLibrary()
		{
			// --install=hyperion builds the library source found in the startup folder into
			// compact_core.qlib and compact_core.D.qlib (single and double precision) and writes
			// cpu.device.xml (and one file per OpenCL device) to the user's folder, where --dev=cpu
			// finds it
			string dir = Path.Combine(Path.GetTempPath(), "hyperion-" + Guid.NewGuid().ToString("N"));
			string home = Path.Combine(dir, "home");
			Directory.CreateDirectory(home);
			File.Copy(Path.Combine(Programs.BinDir, "Library", "compact_core.q"), Path.Combine(dir, "compact_core.q"));
			File.Copy(Programs.Example("hyperion_vector.q"), Path.Combine(dir, "hyperion_vector.q"));
			string install = Programs.Quasar("--install=hyperion", dir, home);
			Assert.Contains("Created v2 CPU engine", install);
			// the machine's OpenCL device (pocl) gets an engine file of its own
			Assert.Contains("Created v2 OpenCL engine 0 (", install);
			Assert.True(File.Exists(Path.Combine(home, ".config", "Quasar", "opencl0.device.xml")));
			Assert.True(File.Exists(Path.Combine(dir, "compact_core.qlib")));
			Assert.True(File.Exists(Path.Combine(dir, "compact_core.D.qlib")));
			Assert.True(File.Exists(Path.Combine(home, ".config", "Quasar", "cpu.device.xml")));
			string output = Programs.Quasar("--dev=cpu hyperion_vector.q", dir, home);
			Assert.Contains("[11, 22, 33, 44]", output);
			Assert.Contains("[10, 40, 90, 160]", output);
			Assert.Contains("1000 1 1", output);
			// element-wise operators over 512 elements: the library's operator reductions
			Assert.Contains("2 4", output);
			// a matrix filled by the library, a scalar product on the engine
			Assert.Contains("[40, 20] 3", output);
			// built and run in-process through the CIL back-end: the engine's threads end with it
			Assert.Contains("[40, 20] 3", Programs.Quasar("--dev=cpu --make_exe hyperion_vector.q", dir, home));
			// the same install on the CPU device and on the OpenCL device (pocl), the values of the
			// CPU back-end: reductions over 512 elements (computed on the host), linspace judged by
			// its length, the library's matrix products, kernels writing into host matrices, a 2-D
			// grid, a lambda kernel with an assignment body, a program kernel over 2000 elements with an
			// ivec2 argument (the scheduler sends it to the OpenCL device); 300 small vectors alive at
			// once fill more than one chunk of the CPU device's small heap, and the vector made after
			// they are freed gets a block of a live chunk; --log writes the engine's log
			File.WriteAllText(Path.Combine(dir, "cases.q"), CasesProgram);
			string opencl = Path.Combine(home, ".config", "Quasar", "opencl0.device.xml");
			foreach (string dev in new[] { "cpu", "\"" + opencl + "\" --log=engine.log" })
			{
				output = Programs.Quasar("--dev=" + dev + " cases.q", dir, home);
				Assert.Contains("sum 1000 1 1 1\nlinspace 1001 0 0.5 1\nproducts 10 10 2 2 3\nblocks 8700\n[1, 5, 11, 19, 29]\n" +
					"[[ 0,  1,  2],\n [10, 11, 12]]\n[[0, 1, 2],\n [1, 2, 3],\n [2, 3, 4]]\nlarge 102 4051 4153000\n", output);
			}
			Assert.Contains("Memory mgr 2: OpenCL", File.ReadAllText(Path.Combine(dir, "engine.log")));
			Directory.Delete(dir, true);
		}

		const string CasesProgram = @"function [] = __kernel__ poly_kernel(A : vec, pos : int)
    A[pos] = pos*pos + 3*pos + 1
end
function [] = __kernel__ fill_kernel(A : mat, pos : ivec2)
    A[pos] = pos[0]*10 + pos[1]
end
function [] = __kernel__ offset_kernel(C : mat, offs : ivec2, pos : ivec2)
    C[pos] = (pos[0] + offs[0])*100 + pos[1] + offs[1]
end
function y = keep_blocks(n)
    y = 0
    if n > 0
        v = zeros(5)
        parallel_do(size(v), v, poly_kernel)
        y = keep_blocks(n - 1) + v[4]
    endif
end
function [] = main()
    x = ones(1000)
    print ""sum "", sum(x), "" "", max(x), "" "", min(x), "" "", prod(x)
    l = linspace(0, 1, 1001)
    print ""linspace "", numel(l), "" "", l[0], "" "", l[500], "" "", l[1000]
    P = ones(10, 10) * ones(10, 10)
    S = ones(40, 20) * 2
    T = 3 * ones(40, 20)
    print ""products "", P[0, 0], "" "", P[9, 9], "" "", S[0, 0], "" "", S[39, 19], "" "", T[39, 19]
    print ""blocks "", keep_blocks(300)
    A = zeros(5)
    parallel_do(size(A), A, poly_kernel)
    print A
    B = uninit(2, 3)
    parallel_do(size(B), B, fill_kernel)
    print B
    D = zeros(3, 3)
    parallel_do(size(D), D, __kernel__ (D : mat, pos : ivec2) -> D[pos] = pos[0] + pos[1])
    print D
    C = zeros(40, 50)
    parallel_do(size(C), C, [1, 2], offset_kernel)
    print ""large "", C[0, 0], "" "", C[39, 49], "" "", sum(C)
end
";

		[Fact]
		public void OpenCLPrimeKernelRunsEachPositionOfAPaddedRange()
		{
			// a block shape that does not divide the range pads it on the OpenCL device (pocl), and
			// the "__prime" kernel runs the body for the positions inside the range only: in 1D below
			// the product of the extents, in 2D below each extent
			string dir = InstallInNewFolder(out string home);
			File.WriteAllText(Path.Combine(dir, "primes.q"), "function [] = __kernel__ inc_kernel(A : vec'unchecked, pos : int)\n    A[pos] = A[pos] + 1\nend\n" +
				"function [] = __kernel__ fill_kernel(C : mat'unchecked, pos : ivec2)\n    C[pos] = C[pos] + 1\nend\nfunction [] = main()\n    A = zeros(2000)\n" +
				"    parallel_do([[1, 1999], [1, 2]], A, inc_kernel)\n    print \"1d \", sum(A), \" \", A[1998], \" \", A[1999]\n    C = zeros(40, 50)\n" +
				"    parallel_do([[39, 49], [2, 2]], C, fill_kernel)\n    print \"2d \", sum(C), \" \", C[38, 48], \" \", C[39, 49]\nend\n");
			string output = Programs.Quasar("--dev=\"" + Path.Combine(home, ".config", "Quasar", "opencl0.device.xml") + "\" primes.q", dir, home);
			Assert.Contains("1d 1999 1 0\n2d 1911 1 0\n", output);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void InstallReportsAMissingLibrary()
		{
			// an empty module folder: the library source is not found (reported, no crash)
			string dir = Path.Combine(Path.GetTempPath(), "hyperion-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string output = Programs.Quasar("--install=hyperion", dir, out _, dir, dir);
			Assert.Contains("Installation failed", output);
			Assert.Contains("Module 'compact_core.q' not found", output);
			Assert.DoesNotContain("Unhandled", output);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void PrintsTheOpenCLDevices()
		{
			RuntimeSystem.Initialize();
			// the header goes to the console, the device lines to the library's output (slot 6)
			var old = Console.Out;
			var oldStdOut = RuntimeSystem.GetThreadPoolObj<TextWriter>(6);
			var sw = new StringWriter();
			Console.SetOut(sw);
			RuntimeSystem.SetThreadPoolObj<TextWriter>(6, sw);
			try { DeviceConfigManager.PrintVersionInfo(); }
			finally { Console.SetOut(old); RuntimeSystem.SetThreadPoolObj(6, oldStdOut); }
			Assert.Contains("OpenCL devices:", sw.ToString());
			Assert.Contains("OpenCL #0: ", sw.ToString());
			Assert.Contains("max work item dims: ", sw.ToString());
		}

		[Fact]
		public void TuningSuggestionRunsLocalWindowingAsItsAttributeDoes()
		{
			// with COMPILER_TUNING_SUGGESTIONS on, the localwnd tuning parameter set to true in a
			// stencil kernel runs the local windowing transform on the OpenCL device (pocl) without
			// {!kernel_transform enable="localwindow"} and so without transform parameters: it goes
			// as far as the attribute takes it (it stopped with an internal error, a null reference)
			string dir = InstallInNewFolder(out string home);
			string config = Path.Combine(home, ".config", "Quasar", "Quasar.config.xml");
			File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "(\"COMPILER_TUNING_SUGGESTIONS\">\\s*<value>)false", "${1}true"));
			string program = "function [] = blur(A : mat, B : mat)\n    function [] = __kernel__ blur_kernel(A : mat'clamped, B : mat, pos : ivec2)\n        {0}\n" +
				"        B[pos] = A[pos + [0, -1]] + A[pos] + A[pos + [0, 1]]\n    endfunction\n    parallel_do(size(B), A, B, blur_kernel)\nendfunction\n" +
				"function [] = main()\n    A = [[1.0, 2.0, 3.0, 4.0], [5.0, 6.0, 7.0, 8.0]]\n    B = zeros(2, 4)\n    blur(A, B)\n    print \"B: \", B\nendfunction\n";
			string dev = "--dev=\"" + Path.Combine(home, ".config", "Quasar", "opencl0.device.xml") + "\" blur.q";
			File.WriteAllText(Path.Combine(dir, "blur.q"), program.Replace("{0}", "{!kernel_transform enable=\"localwindow\"}"));
			string byAttribute = Programs.Quasar(dev, dir, home);
			File.WriteAllText(Path.Combine(dir, "blur.q"), program.Replace("{0}", "{!tuning_param name=\"$param_localwnd\"; default=true}"));
			string byTuning = Programs.Quasar(dev, dir, home);
			Assert.DoesNotContain("An internal error occurred", byTuning);
			Assert.Equal(byAttribute, byTuning);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void OpenCLEngineLoadsAModuleFromData()
		{
			// the bytes of a module (here the device binary pocl builds from the source) are loaded
			// under a module name without a file, and its kernel runs
			using (var engine = (Quasar.HyperionEngine.ComputationEngine)DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("opencl.device.xml"), Settings()))
			{
				string name = "hyperion_vadd_" + Guid.NewGuid().ToString("N");
				var cl = engine.Devices.OfType<Quasar.HyperionEngine.Devices.OpenCL.ClDevice>().First();
				var ext = new Quasar.HyperionEngine.PropertyVal<string>();
				Assert.True(cl.QueryProperty(Quasar.HyperionEngine.DeviceProperties.ModuleExtension, ext));
				cl.UnloadModule(cl.LoadModuleFromData(name, System.Text.Encoding.ASCII.GetBytes("__kernel void vadd(__global void* closure, __global float* a, int na, __global float* b, int nb, __global float* c, int nc)\n" +
					"{ int i = get_global_id(0) + get_global_size(0) * (get_global_id(1) + get_global_size(1) * get_global_id(2)); if (i < nc) c[i] = a[i] + b[i]; }\n"),
					Quasar.HyperionEngine.LoadModuleOptions.CompileFromSource | Quasar.HyperionEngine.LoadModuleOptions.LookForIntermediate, DateTime.Now));
				string binary = Path.Combine(RuntimeSystem.GetIntermediateDir(), name + (string)ext);
				engine.LoadModuleFromData(File.ReadAllBytes(binary), name, RegisterModuleFlags.RMF_NONE, RegisterModuleOptions.RM_OPENCL_MODULE);
				File.Delete(binary);
				// the module is registered under its name: the load of the file it names reports it loaded
				Assert.Equal(new double[] { 11, 22, 33, 44 }, ParallelVectorAdd(engine, name + ".cl", PlatformTargets.Generic_OpenCL));
			}
		}

		[Fact]
		public void UninitializedMatrixIsWrittenOnTheHost()
		{
			// B = uninit(3); B[1] = 5: the first write allocates the host array (it had none, and
			// the element store threw a NullReferenceException)
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("cpu.device.xml"), Settings()))
			{
				var b = engine.MatrixFactory.Alloc(AllocationFlags.None, typeof(float), 1, 3);
				engine.ArraySetAt(new QValue(QValue.Types.QVT_MATRIX, b), new[] { 1 }, new QValue(5.0), BoundaryAccessMode.Default);
				Assert.Equal(5.0, (double)engine.ArrayGetAt(new QValue(QValue.Types.QVT_MATRIX, b), new[] { 1 }, BoundaryAccessMode.Default));
			}
		}

		[Fact]
		public void UninitializedComplexMatrixIsWrittenOnTheHost()
		{
			// C = cuninit(3); C[1] = 1 + 2i (the transfer looked for data in a slot -1 and threw
			// IndexOutOfRangeException)
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("cpu.device.xml"), Settings()))
			{
				var c = new QValue(QValue.Types.QVT_COMPLEXMATRIX, engine.MatrixFactory.CAlloc(AllocationFlags.None, engine.ComplexFltType, 1, 3));
				engine.ArraySetAt(c, new[] { 1 }, new QValue(new Complex(1, 2)), BoundaryAccessMode.Default);
				Assert.Equal(new Complex(1, 2), engine.ArrayGetAt(c, new[] { 1 }, BoundaryAccessMode.Default).ToComplex());
			}
		}

		/// <summary>A 1 x n matrix of the given matrices, made on the engine.</summary>
		static Matrix MatrixOfMatrices(IComputationEngine engine, params Matrix[] items)
		{
			var m = engine.MatrixFactory.Alloc(AllocationFlags.None, typeof(Matrix), 1, items.Length);
			for (int i = 0; i < items.Length; i++)
				engine.ArraySetAt(new QValue(QValue.Types.QVT_MATRIX, m), new[] { i }, new QValue(QValue.Types.QVT_MATRIX, items[i]), BoundaryAccessMode.Default);
			return m;
		}

		[Fact]
		public void CopyOfAMatrixOfMatricesHeldOnTheOpenCLDevice()
		{
			// a container of matrices with a copy on the OpenCL device (pocl) is copied element by
			// element on the host, and no more (the device bytes were then copied over the copy's
			// host elements)
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("opencl.device.xml"), Settings()))
			{
				var f = engine.MatrixFactory;
				var cells = MatrixOfMatrices(engine, f.New(AllocationFlags.None, new[] { 1f, 2f }, 1, 2), f.New(AllocationFlags.None, new[] { 3f, 4f }, 1, 2));
				using (engine.PinObject(cells, PinningTargets.SingleOpenCL, ReadWriteModes.Read)) { }
				var copy = new QValue(QValue.Types.QVT_MATRIX, cells.Copy());
				var m = (Matrix)engine.ArrayGetAt(copy, new[] { 1 }, BoundaryAccessMode.Default).value;
				m.BeginRead();
				Assert.Equal(new double[] { 3, 4 }, new[] { m[0], m[1] });
			}
		}

		[Fact]
		public void MatrixOfMatricesIsPinnedForAnOpenCLCommand()
		{
			// pinned in a command, as library calls pin their arguments, a container of matrices
			// gets a graph of its elements and a device pointer (listing the elements threw an
			// InvalidCastException)
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("opencl.device.xml"), Settings()))
			{
				var f = engine.MatrixFactory;
				var cells = MatrixOfMatrices(engine, f.New(AllocationFlags.None, new[] { 1f, 2f }, 1, 2));
				using (var cmd = engine.CreateCommand())
				using (var pin = engine.PinObject(cells, PinningTargets.SingleOpenCL, ReadWriteModes.Read))
				{
					cmd.Add(pin);
					Assert.NotEqual(IntPtr.Zero, pin.GetPointer(PointerTypes.OpenCLPointer));
				}
			}
		}

		[Fact]
		public void ScheduledCallTakesAScalarArgument()
		{
			// a call on the engine's scheduling queue with a scalar among its arguments runs (the
			// scalar became a null dependency key and the command threw ArgumentNullException)
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("opencl.device.xml"), Settings()))
			{
				Assert.True(engine.QueryProperty(EngineProperties.GlobalSchedulingQueue, 0, out object queue));
				var m = engine.MatrixFactory.New(AllocationFlags.None, new[] { 1f, 2f }, 1, 2);
				var r = ((IGlobalSchedulingQueue)queue).LaunchImmediately(engine, new[] { new QValue(QValue.Types.QVT_MATRIX, m), new QValue(3.0) },
					new[] { ReadWriteModes.ReadWrite, ReadWriteModes.Read }, () => new QValue(7.0));
				Assert.Equal(7.0, (double)r);
			}
		}

		[Fact]
		public void StoreLinkingSiblingGraphsReturns()
		{
			// containers of matrices pinned in commands on the CPU device get graphs, the outer
			// container's graph holding those of the two inner ones; storing an element of one inner
			// container in the other links the sibling graphs (the common graph became a subgraph
			// of one of them, a cycle, and the store never returned)
			using (var engine = DeviceConfigManager.CreateComputationEngineFromXmlConfig(Programs.Example("cpu.device.xml"), Settings()))
			{
				var f = engine.MatrixFactory;
				var v = f.New(AllocationFlags.None, new[] { 1f, 2f }, 1, 2);
				var w = f.New(AllocationFlags.None, new[] { 3f, 4f }, 1, 2);
				// the CPU device marshals an element as its pointer on the device
				foreach (var m in new[] { v, w })
					using (engine.PinObject(m, PinningTargets.CPU, ReadWriteModes.Read)) { }
				var c1 = new QValue(QValue.Types.QVT_MATRIX, MatrixOfMatrices(engine, w, w));
				var c2 = MatrixOfMatrices(engine, v, v);
				foreach (var m in new[] { (Matrix)c1.value, c2, MatrixOfMatrices(engine, (Matrix)c1.value, c2) })
					using (var cmd = engine.CreateCommand())
					using (var pin = engine.PinObject(m, PinningTargets.CPU, ReadWriteModes.Read))
						cmd.Add(pin);
				var store = System.Threading.Tasks.Task.Run(() =>
				{
					engine.ArraySetAt(c1, new[] { 0 }, new QValue(QValue.Types.QVT_MATRIX, v), BoundaryAccessMode.Default);
					var m = (Matrix)engine.ArrayGetAt(c1, new[] { 0 }, BoundaryAccessMode.Default).value;
					m.BeginRead();
					return m[1];
				});
				Assert.True(store.Wait(TimeSpan.FromSeconds(20)));
				Assert.Equal(2, store.Result);
			}
		}

		[Fact]
		public void OpenCLDeviceOfTwoDevicesLoadsABinaryModuleFromData()
		{
			// two <opencl-device> elements make one OpenCL device of two: the device binary of a
			// module, given as bytes, goes to each of them (the second got none: a null reference).
			// pocl has two devices with POCL_DEVICES, read once per process: the steps run in a
			// C# script of their own.
			string dir = Programs.NewDir("hyperion-");
			File.WriteAllText(Path.Combine(dir, "two.device.xml"), "<quasar><computation-engine><cpu-device /><opencl-device type=\"*\" ordinal=\"0\" /><opencl-device type=\"*\" ordinal=\"1\" /></computation-engine></quasar>");
			File.WriteAllText(Path.Combine(dir, "load.cs"), "using Quasar.HyperionEngine;\nusing Quasar.HyperionEngine.Devices;\nQuasar.RuntimeSystem.Initialize();\n" +
				"var engine = (ComputationEngine)DeviceConfigManager.CreateComputationEngineFromXmlConfig(\"two.device.xml\", new Quasar.Computations.Runtime.RuntimeSettings { TypeEnvironment = new Quasar.TypeSystem.TypeEnvironment() });\n" +
				"var cl = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<Quasar.HyperionEngine.Devices.OpenCL.ClDevice>(engine.Devices));\n" +
				"cl.UnloadModule(cl.LoadModuleFromData(\"vadd\", System.Text.Encoding.ASCII.GetBytes(\"__kernel void vadd(__global float* c) { c[get_global_id(0)] = 1.0f; }\"), LoadModuleOptions.CompileFromSource | LoadModuleOptions.LookForIntermediate, System.DateTime.Now));\n" +
				"cl.UnloadModule(cl.LoadModuleFromData(\"vadd\", System.IO.File.ReadAllBytes(System.IO.Directory.GetFiles(Quasar.RuntimeSystem.GetIntermediateDir(), \"vadd.*\")[0]), LoadModuleOptions.None, System.DateTime.Now));\n" +
				"System.Console.WriteLine(\"loaded\");\nengine.Dispose();\n");
			string output = Programs.Run("env", "\"POCL_DEVICES=pthread pthread\" csharp -r:Quasar.Runtime.dll -r:Quasar.HyperionEngine.dll load.cs", dir, out _);
			Assert.StartsWith("loaded\n", output);
			Directory.Delete(dir, true);
		}
	}
}
