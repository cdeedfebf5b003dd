/*
 * Holds manual test routines for the engine: an OpenCL kernel launch, a timed native CPU kernel
 * loop, and half-precision matrix access. The Conditional attribute removes calls to them unless
 * DEBUG is defined, and Main is empty.
 */
using System;
using System.Diagnostics;
using System.Linq;

using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.Computations.Runtime;

using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.Devices.CPU;
using Quasar.HyperionEngine.Devices.OpenCL;
using OpenCL.Net;

namespace Quasar.HyperionEngine
{
	class MainClass
	{
		/// <summary>
		/// Builds a single-precision engine around one OpenCL device, loads a module, runs
		/// my_kernel through ParallelDo on small matrices, prints the result, and disposes the
		/// engine.
		/// </summary>
		[Conditional("DEBUG")]
		static void TestOpenCl()
		{
			RuntimeSystem.Initialize();

			var rtSettings = new RuntimeSettings();
			rtSettings.TypeEnvironment = new Quasar.TypeSystem.TypeEnvironment();
			rtSettings.TypeEnvironment.ScalarType = Quasar.TypeSystem.ScalarTypes.Single;
			rtSettings.EnableConcurrentKernelExecution = true;

			DeviceContext ctx = new DeviceContext(0, 1, 16, DeviceContext.Flags.None);
			var device = new ClDevice(ctx, rtSettings);


			var engine = new Quasar.HyperionEngine.ComputationEngine(rtSettings, new IComputationDevice[] { device });
			engine.LoadModule(null, @"..\..\Branches\OpenCL\test1.ptx",
				"test1", RegisterModuleFlags.RMF_NONE, null);

			var data = new float[] { 1, 2, 3, 4 };
			var data2 = new float[] { 2, 2, 1 };

			var A = engine.MatrixFactory.New(AllocationFlags.None, data, 2, 2);
			var result = engine.MatrixFactory.Alloc(AllocationFlags.None, typeof(float), 2, 2);
			var B = engine.MatrixFactory.New(AllocationFlags.None, data2, 1, 3);

			// The descriptor lists four inputs: two cubes and two scalars, under the name and
			// module used for the lookup.
			var decl = new Quasar.Computations.QLambdaExpression(new FunctionDescriptor
			{
				functionType = Quasar.TypeSystem.FunctionTypes.KernelFunction,
				name = "my_kernel",
				declaring_module = "test1",
				inArgs = new ArgumentDecl[]{ 
					new ArgumentDecl("x", Quasar.TypeSystem.QTypeInfo.Cube){typeId = KTypeId.cube},
					new ArgumentDecl("y", Quasar.TypeSystem.QTypeInfo.Cube){typeId = KTypeId.cube},
					new ArgumentDecl("alpha", Quasar.TypeSystem.QTypeInfo.Scalar){typeId = KTypeId.scalar},
					new ArgumentDecl("beta", Quasar.TypeSystem.QTypeInfo.Scalar){typeId = KTypeId.scalar}}
			}, null, null);

			// The values are passed in the order B, A, result, 2, 1, and the lambda comes last.
			engine.ParallelDo(new QValue[] { B, A, result, 2, 1, decl });
			System.Console.WriteLine(result);

			engine.Dispose();
			System.Console.ReadKey();
		}

		/// <summary>
		/// Compares two launch routes for the same CPU kernel, each run ten million times and timed
		/// with Tic and Toc: through engine.FastParallelDo, then through device.LaunchKernel with
		/// fixed launch parameters.
		/// </summary>
		[Conditional("DEBUG")]
		static void TestNativeCPULib()
		{
			RuntimeSystem.Initialize();

			var rtSettings = new RuntimeSettings();
			rtSettings.TypeEnvironment = new Quasar.TypeSystem.TypeEnvironment();
			rtSettings.TypeEnvironment.ScalarType = Quasar.TypeSystem.ScalarTypes.Single;
			rtSettings.EnableConcurrentKernelExecution = false;

			DeviceContext ctx = new DeviceContext(0, 1, 16, DeviceContext.Flags.None);
			var device = new CpuDevice(ctx, rtSettings);


			var engine = new Quasar.HyperionEngine.ComputationEngine(rtSettings, new IComputationDevice[] { device });
			engine.LoadModule(null, @"C:\Users\devuser\Programs\2011\Quasar\bin\x86\Intermediate\compact_core_ZZ71", "compact_core", RegisterModuleFlags.RMF_NONE, null);

			var data = new float[] { 1, 2, 3, 4 };
			var data2 = new float[] { 1, 4, 1 };

			var A = engine.MatrixFactory.New(AllocationFlags.None, data, 1, 4);
			var hyMat = engine.MatrixFactory.Alloc(AllocationFlags.None, typeof(float), 1, 4);
			var B = engine.MatrixFactory.New(AllocationFlags.None, data2, 1, 3);

			// Arguments y, a and x match the value order hyMat, 2, A used in both loops.
			var decl = new Quasar.Computations.FunctionDescriptor()
			{
				functionType = Quasar.TypeSystem.FunctionTypes.KernelFunction,
				name = "_opt__pw_multiply_scalar_cube_kernel",
				declaring_module = "compact_core",
				inArgs = new ArgumentDecl[]{
					new ArgumentDecl("y", Quasar.TypeSystem.QTypeInfo.Cube){typeId = KTypeId.cube},
					new ArgumentDecl("a", Quasar.TypeSystem.QTypeInfo.Scalar){typeId = KTypeId.scalar},
					new ArgumentDecl("x", Quasar.TypeSystem.QTypeInfo.Cube){typeId = KTypeId.cube}},
				outArgs = new ArgumentDecl[]{ }
			};
			var kernelExpr = new Quasar.Computations.QLambdaExpression(decl, null, null);

			var engineMod = engine.FindModule(device, "compact_core");
			// Passing true makes the lookup raise an exception instead of returning null when the
			// symbol is missing.
			var kernel = engineMod.FindKernel(decl.symbol_name, true);
			var computingUnit = device.Units.First();
			var pool = engine.GetDeviceMemoryPool(device, MemoryPool.Device);
			var actParams = device.CreateKernelLaunchParams(kernel, decl, computingUnit);

			// FastParallelDo is called only between EnterFastMode and LeaveFastMode.
			engine.EnterFastMode();
			CoreUtils.Tic();
			for (int j = 0; j < 10000000; j++)
			{
				// Grid and block sizes are set again on every pass before the call.
				actParams.SetBlockDims(1, 4, 1);
				actParams.SetGridDims(1, 1, 1);
				engine.FastParallelDo(actParams, kernelExpr, new QValue[] {hyMat, 2, A});
			}
			CoreUtils.Toc("Finished");
			engine.LeaveFastMode();

			((DataStructures.HyMatrix)A).TransferTo(pool, null, false);
			((DataStructures.HyMatrix)hyMat).AcquireDeviceResources(pool);
			// The direct route sets up its parameters once and leaves them unchanged across the
			// ten million launches.
			var actParams2 = device.CreateKernelLaunchParams(kernel, decl, computingUnit);
			actParams2.SetGridDims(1, 1, 1);
			actParams2.SetBlockDims(1, 4, 1);
			// the next line is crucial!!!
			actParams2.SetArg(0, (DataStructures.HyStruct)null);
			// The declared arguments are shifted by one slot after the null struct at slot 0, so
			// four slots are set and counted.
			actParams2.SetArg(1, hyMat.dims, hyMat);
			actParams2.SetArg(2, 2.0);
			actParams2.SetArg(3, A.dims, A);
			actParams2.SetArgCount(4);

			CoreUtils.Tic();
			for (int j = 0; j < 10000000; j++)
				device.LaunchKernel(actParams2, null, null);
			CoreUtils.Toc("Finished");

			System.Console.WriteLine(hyMat);

			// The matrices are released before the engine is disposed.
			A.Release();
			hyMat.Release();
			B.Release();

			engine.Dispose();
			System.Console.ReadKey();
		}


        /// <summary>
        /// Creates a 2 by 2 HalfFloat matrix, writes the diagonal, reads and sets elements through
        /// GetAt and SetAt with QValue, and prints the element size.
        /// </summary>
        [Conditional("DEBUG")]
        static void TestHalfFloatSupport()
        {
            Matrix mat = new Matrix(typeof(HalfFloat), 2, 2);
            mat[0, 0] = 1;
            mat[1, 1] = 1;

            Console.WriteLine(mat[0]);
            Console.WriteLine(mat);

            QValue val = mat.GetAt(0);

            // A double value is passed in through QValue and stored in a HalfFloat element.
            mat.SetAt(0, new QValue(2.0));

            Console.WriteLine(mat);

            Console.WriteLine("ElemSize="+mat.ElemSize);
        }

		/// <summary>
		/// Left empty, so the program does nothing when started.
		/// </summary>
		static void Main(string[] args)
		{
		}
	}
}
