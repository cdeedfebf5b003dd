using System;
using System.IO;
using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// Kernels and matrix operations on the CPU engine, as a program uses them through the command
	/// line: `mono Quasar.exe prog.q` compiles the kernels to C++/OpenMP (the CC_PATH script, g++)
	/// and runs the program. The example examples/kernels.q runs once; each test checks what one
	/// part of it prints.
	/// </summary>
	public class KernelTests : IClassFixture<KernelTests.ExampleRun>
	{
		/// <summary>
		/// Runs the program file in a fresh folder that is also the home directory, so the
		/// configuration (CPP_INCLUDE_DIRS, CC_PATH) and the intermediate files come from this build.
		/// Returns the exit code, stdout and stderr. prepareHome runs before the program starts,
		/// inspectHome after it ended, both on the home folder; options go before the program file.
		/// </summary>
		static string Run(string programFile, out int exitCode, Action<string> prepareHome = null, Action<string> inspectHome = null, string options = "")
		{
			string dir = Programs.NewDir("quasar-kernels-");
			try
			{
				prepareHome?.Invoke(dir);
				string output = Programs.Quasar(options + "\"" + programFile + "\"", dir, out exitCode, dir);
				inspectHome?.Invoke(dir);
				return output;
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		static string RunProgram(string name, string program, out int exitCode, string options = "", Action<string> prepareHome = null, Action<string> inspectHome = null)
		{
			string file = Path.Combine(Path.GetTempPath(), name + ".q");
			File.WriteAllText(file, program);
			try
			{
				return Run(file, out exitCode, prepareHome, inspectHome, options);
			}
			finally
			{
				File.Delete(file);
			}
		}

		/// <summary>Writes the user's Quasar.config.xml with TRANSFORM_LOG_VERBOSITY_LEVEL=Pass into the home folder.</summary>
		static void LogEveryPass(string home)
		{
			string config = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Programs.Example("fusion.q"))), "QuasarCompiler", "Properties", "Quasar.config.xml");
			Directory.CreateDirectory(Path.Combine(home, ".config", "Quasar"));
			File.WriteAllText(Path.Combine(home, ".config", "Quasar", "Quasar.config.xml"),
				File.ReadAllText(config).Replace("\"TRANSFORM_LOG_VERBOSITY_LEVEL\"><value>None<", "\"TRANSFORM_LOG_VERBOSITY_LEVEL\"><value>Pass<"));
		}

		/// <summary>The output of examples/kernels.q.</summary>
		public class ExampleRun
		{
			public readonly string Output;
			public readonly int ExitCode;

			public ExampleRun()
			{
				Output = Run(Programs.Example("kernels.q"), out ExitCode);
			}
		}

		readonly ExampleRun run;

		public KernelTests(ExampleRun run)
		{
			this.run = run;
		}

		[Fact]
		public void ParallelLoopInAFunctionFillsTheMatrix()
		{
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("Automatic parallelization of the 2-dim FOR loop", run.Output);
			Assert.Contains("loop: [[0, 1, 2],\n [1, 2, 3],\n [2, 3, 4]]", run.Output);
		}

		[Fact]
		public void TwoOneDimensionalLoopsInAFunctionAreBothCompiled()
		{
			int exitCode;
			string output = RunProgram("quasar_kernel_loops", "function [] = main()\n    v = [1.0, 2.0, 3.0, 4.0]\n    w = zeros(4)\n    for i=0..3\n        w[i] = v[i] * 2\n    endfor\n    for i=0..3\n        w[i] = w[i] + 1\n    endfor\n    print \"w = \", w\nendfunction\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("w = [3, 5, 7, 9]", output);
		}

		[Fact]
		public void LoopAttributesChooseSerialParallelOrInterpreted()
		{
			int exitCode;
			string output = RunProgram("quasar_loop_attrs", "function [] = main()\n    v = [1.0, 2.0, 3.0, 4.0]\n    w = zeros(4)\n    {!serial for}\n    for i=0..3\n        w[i] = v[i] * 2\n    endfor\n    {!parallel for}\n    for i=0..3\n        w[i] = w[i] + 1\n    endfor\n    {!interpreted for}\n    for i=0..3\n        w[i] = w[i] * 10\n    endfor\n    print \"w = \", w\nendfunction\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("w = [30, 50, 70, 90]", output);
			Assert.Contains("Line 5: Automatic serialization of the 1-dim FOR loop", output);
			Assert.Contains("Line 9: Automatic parallelization of the 1-dim FOR loop", output);
			Assert.DoesNotContain("Line 13:", output);
		}

		[Fact]
		public void ParallelForBeforeAWhileLoopOrNoLoopIsAnError()
		{
			int exitCode;
			string output = RunProgram("quasar_loop_while", "function [] = main()\n    i = 0\n    {!parallel for}\n    while i < 3\n        i += 1\n    endwhile\nendfunction\n", out exitCode);
			Assert.NotEqual(0, exitCode);
			Assert.Contains("A while loop is inherently sequential and cannot be parallelized!", output);
			output = RunProgram("quasar_loop_none", "function [] = main()\n    {!parallel for}\n    print 1\nendfunction\n", out exitCode);
			Assert.NotEqual(0, exitCode);
			Assert.Contains("{!parallel for}: no loop found!", output);
		}

		[Fact]
		public void InnerLoopKernelOfAnInterpretedOuterLoopIndexesWithItsCounter()
		{
			int exitCode;
			string output = RunProgram("quasar_loop_nested", "function [] = main()\n    A = zeros(2, 3)\n    {!interpreted for}\n    for m = 0..1\n        for k = 0..2\n            A[m, k] = m * 10 + k\n        endfor\n    endfor\n    print \"A = \", A\nendfunction\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("A = [[ 0,  1,  2],\n [10, 11, 12]]", output);
		}

		/// <summary>
		/// {!kernel_tiling mode="local"} tiles the loop into a stepped inner loop whose vec3 counter
		/// the slicing cleanup of the tile must pass by (not a slice).
		/// </summary>
		[Fact]
		public void LocalKernelTilingOfAParallelLoop()
		{
			int exitCode;
			string output = RunProgram("quasar_kernel_tiling", "function [] = main()\n    A = zeros(8)\n    {!parallel for}\n    for i = 0..7\n        {!kernel_tiling dims=4; mode=\"local\"}\n        A[i] = i * 2\n    endfor\n    print \"A: \", A\nendfunction\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("A: [0, 2, 4, 6, 8, 10, 12, 14]", output);
		}

		[Fact]
		public void OneDimensionalLoopAndReductionNextToOtherKernels()
		{
			Assert.Contains("squares: [1, 4, 9] sum: 14", run.Output);
		}

		[Fact]
		public void KernelFunctionThroughParallelDoWritesEveryPosition()
		{
			Assert.Contains("kernel: [[ 0,  1,  2],\n [10, 11, 12]]", run.Output);
		}

		[Fact]
		public void LambdaKernelReadsAndWritesTheMatrix()
		{
			Assert.Contains("lambda: [[100, 101, 102],\n [110, 111, 112]]", run.Output);
		}

		[Fact]
		public void RowSliceOfAMatrix()
		{
			Assert.Contains("row: [110, 111, 112]", run.Output);
		}

		[Fact]
		public void MatrixArithmeticOnAMatrixLiteral()
		{
			Assert.Contains("sum: [[2, 4],\n [6, 8]]", run.Output);
			Assert.Contains("product: [[ 7, 10],\n [15, 22]]", run.Output);
		}

		[Fact]
		public void TransposeSwapsRowsAndColumns()
		{
			Assert.Contains("transpose: [[1, 3],\n [2, 4]]", run.Output);
		}

		[Fact]
		public void Uint8ConvertsAMatrix()
		{
			Assert.Contains("uint8: [7, 200]", run.Output);
		}

		[Fact]
		public void KernelWriteOutsideTheMatrixIsAnError()
		{
			// Only a 'checked matrix raises the error; without a modifier the access mode is Zero
			// and a write outside is ignored. The C++ and the LLVM (--llvm) back-ends both stop.
			foreach (string options in new[] { "", "--llvm " })
			{
				string output = RunProgram("quasar_kernel_oob", "function [] = __kernel__ shift_kernel(A : mat'checked, pos : ivec2)\n    A[pos[0] + 5, pos[1]] = 1\nendfunction\n\nfunction [] = main()\n    B = zeros(2, 3)\n    parallel_do(size(B), B, shift_kernel)\n    print B\nendfunction\n", out int exitCode, options);
				Assert.Equal(4, exitCode);
				Assert.Contains("index out of bounds detected", output);
			}
		}

		[Fact]
		public void ParallelDoWithoutTheKernelArgumentsDoesNotCompile()
		{
			int exitCode;
			string output = RunProgram("quasar_kernel_args", "function [] = __kernel__ fill_kernel(A : mat, pos : ivec2)\n    A[pos] = 1\nendfunction\n\nfunction [] = main()\n    B = zeros(2, 3)\n    parallel_do(size(B), fill_kernel)\nendfunction\n", out exitCode);
			Assert.NotEqual(0, exitCode);
			Assert.Contains("Function `fill_kernel`: expected: arguments (`A`)", output);
		}

		[Fact]
		public void BlockSizesForAKernelAndForATallBlock()
		{
			// opt_block_size with only the kernel function gives the default block (the function
			// was read as the dimensions); a z extent above the thread limit is halved until it
			// fits (the y extent stayed 1 and the loop never ended).
			string output = RunProgram("quasar_kernel_blocks", "function [] = __kernel__ fill_kernel(A : vec'unchecked, pos : int)\n    A[pos] = pos\nendfunction\n\nfunction [] = main()\n    print \"opt: \", opt_block_size(fill_kernel)\n    print \"max: \", max_block_size([1, 1, 4096])\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("opt: [32, 32, 1]\nmax: [1, 1, 1024]", output);
		}

		[Fact]
		public void ParallelDoLeavesTheSizeMatrixToItsVariable()
		{
			// The size matrix is the caller's: a second parallel_do with the same variable still
			// finds it.
			string output = RunProgram("quasar_kernel_size", "function [] = __kernel__ fill_kernel(A : vec'unchecked, pos : int)\n    A[pos] = A[pos] + 1\nendfunction\n\nfunction [] = main()\n    B = zeros(4)\n    sz = [1, 4]\n    parallel_do(sz, B, fill_kernel)\n    parallel_do(sz, B, fill_kernel)\n    print \"twice: \", B, \" \", sz\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("twice: [2, 2, 2, 2] [1, 4]", output);
		}

		[Fact]
		public void KernelCallsAVariadicDeviceFunction()
		{
			// The arguments after s are packed into args; the first of them is cast to the element
			// type like the others, not to the packed vector type.
			string output = RunProgram("quasar_kernel_variadic", "function y : scalar = __device__ weighted(s : scalar, ...args : vec3)\n    y = s\n    for k = 0..numel(args)-1\n        y += args[k] * (k + 1)\n    endfor\nendfunction\n\nfunction [] = __kernel__ fill_kernel(A : vec'unchecked, pos : int)\n    A[pos] = weighted(100.0, pos, 2.0, 3.0)\nendfunction\n\nfunction [] = main()\n    B = zeros(3)\n    parallel_do(3, B, fill_kernel)\n    print \"variadic: \", B\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("variadic: [113, 114, 115]", output);
		}

		[Fact]
		public void HostWriteBetweenKernelsReachesTheNextKernel()
		{
			// After the first kernel and the print, the host write x[0] = 10 is seen by the second
			// kernel (it read the unmanaged copy of before the write and printed [2, 2, 2, 2]).
			string output = RunProgram("quasar_kernel_hostwrite", "function [] = __kernel__ inc_kernel(x : vec, pos : int)\n    x[pos] = x[pos] + 1\nendfunction\n\nfunction [] = main()\n    x = zeros(4)\n    parallel_do(4, x, inc_kernel)\n    print x\n    x[0] = 10\n    parallel_do(4, x, inc_kernel)\n    print \"host write: \", x\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("host write: [11, 2, 2, 2]", output);
		}

		/// <summary>
		/// print in a kernel shows the elements of a constant real vector (they were folded to
		/// integers and handed to printf's %g).
		/// </summary>
		[Fact]
		public void KernelPrintsAConstantRealVector()
		{
			string output = RunProgram("quasar_kernel_print", "function [] = __kernel__ print_kernel(B : vec, pos : int)\n    if pos == 0\n        print [0.5, 1.5, 2.75]\n    endif\n    B[pos] = pos\nendfunction\n\nfunction [] = main()\n    B = zeros(2)\n    parallel_do(2, B, print_kernel)\n    print B\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("[0.5,1.5,2.75]", output);
		}

		/// <summary>
		/// cast of a fixed-length vector in a kernel to the integer or real vector type of the
		/// same length hands only the value to int/float (the type name made them fail with
		/// "int expects one argument!").
		/// </summary>
		[Fact]
		public void KernelCastsFixedLengthVectorsBetweenRealAndInteger()
		{
			string output = RunProgram("quasar_kernel_cast", "function [] = __kernel__ cast_kernel(Z : vec, Y : vec, pos : int)\n    v = [1.5, 2.5, 3.5] * (pos + 1)\n    iw : ivec3 = [1, 2, 3]\n    z = cast(v, type(iw))\n    u = cast(iw * (pos + 1), type(v))\n    Z[pos] = z[1]\n    Y[pos] = u[2] / 2\nendfunction\n\nfunction [] = main()\n    Z = zeros(3)\n    Y = zeros(3)\n    parallel_do(3, Z, Y, cast_kernel)\n    print \"cast: \", Z, \" \", Y\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("cast: [2, 5, 7] [1.5, 3, 4.5]", output);
		}

		/// <summary>
		/// {!unroll times=4} on kernel loops whose bounds are known only at run time: the remainder
		/// loop of a loop from 1 starts after the unrolled passes (it ran iteration 8 again), a
		/// descending loop keeps its bound (its iterations 2 to 5 were skipped), and interleave=true
		/// on such a loop leaves it as it is (the compiler stopped with an internal error).
		/// </summary>
		[Fact]
		public void UnrolledLoopsWithBoundsKnownAtRunTimeRunEachIterationOnce()
		{
			string output = RunProgram("quasar_kernel_unroll", "function [] = __kernel__ up_kernel(A : vec'unchecked, pos : int)\n    for i=1..numel(A)-1\n        {!unroll times=4}\n        A[i] = A[i] + i\n    endfor\nendfunction\n\nfunction [] = __kernel__ down_kernel(A : vec'unchecked, pos : int)\n    for i=numel(A)-1..-1..0\n        {!unroll times=4}\n        A[i] = A[i] * 10 + i + 1\n    endfor\nendfunction\n\nfunction [] = __kernel__ lanes_kernel(A : vec'unchecked, pos : int)\n    for i=0..numel(A)-1\n        {!unroll times=4, interleave=true}\n        A[i] = i * 2\n    endfor\nendfunction\n\nfunction [] = main()\n    n = int(sum(ones(10)))\n    B = zeros(n)\n    parallel_do(1, B, up_kernel)\n    C = zeros(n)\n    parallel_do(1, C, down_kernel)\n    D = zeros(n)\n    parallel_do(1, D, lanes_kernel)\n    print \"up: \", B, \" down: \", C, \" lanes: \", D\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("up: [0, 1, 2, 3, 4, 5, 6, 7, 8, 9] down: [1, 2, 3, 4, 5, 6, 7, 8, 9, 10] lanes: [0, 2, 4, 6, 8, 10, 12, 14, 16, 18]", output);
		}

		/// <summary>
		/// {!function_transform enable="imperfectloop"} keeps repeated updates of a cell in a
		/// register: -=, *=, __= (min) and ^^= (max) give the values of the plain loop (the register
		/// started at 0 and was combined with the same operator: -= added, *= gave 0, min and max
		/// compared with 0).
		/// </summary>
		[Fact]
		public void ImperfectLoopRegisterReductionKeepsEachOperator()
		{
			string output = RunProgram("quasar_loop_regred", "function [] = main()\n    {!function_transform enable=\"imperfectloop\"}\n    A = [[1.0, 2.0], [3.0, 4.0], [5.0, 6.0]]\n    s = [10.0, 10.0, 10.0]\n    p = [2.0, 2.0, 2.0]\n    lo = [2.5, 2.5, 2.5]\n    hi = [-7.0, -7.0, -7.0]\n    for i=0..2\n        s[i] -= A[i, 0]\n        s[i] -= A[i, 1]\n        p[i] *= A[i, 0]\n        p[i] *= A[i, 1]\n        lo[i] __= A[i, 0]\n        lo[i] __= A[i, 1]\n        hi[i] ^^= -A[i, 0]\n        hi[i] ^^= -A[i, 1]\n    endfor\n    print \"s: \", s, \" p: \", p, \" lo: \", lo, \" hi: \", hi\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("s: [7, 3, -1] p: [4, 24, 60] lo: [1, 2.5, 2.5] hi: [-1, -3, -5]", output);
		}

		/// <summary>
		/// --llvm: the loops and kernels of examples/kernels.q are compiled through libLLVM, linked
		/// with the embedded runtime bitcode into a native module for this machine's CPU (x86-64 or
		/// AArch64), and print what the C++ back-end prints: matrices and the fixed-length vectors
		/// (passed by pointer or, when const, by value) as CpuEngine passes them.
		/// </summary>
		[Fact]
		public void LlvmBackEndRunsTheKernelsExample()
		{
			string output = Run(Programs.Example("kernels.q"), out int exitCode, inspectHome: home =>
				Assert.NotEmpty(Directory.GetFiles(Path.Combine(home, ".cache", "Quasar", "intermediate"), "kernels_*.bc")), options: "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("Output file successfully created", output);
			Assert.Contains("loop: [[0, 1, 2],\n [1, 2, 3],\n [2, 3, 4]]", output);
			Assert.Contains("squares: [1, 4, 9] sum: 14", output);
			Assert.Contains("kernel: [[ 0,  1,  2],\n [10, 11, 12]]", output);
			Assert.Contains("lambda: [[100, 101, 102],\n [110, 111, 112]]", output);
		}

		/// <summary>
		/// --llvm: tan in a kernel is the circular tangent (not tanh), angle of a real value is a real
		/// zero (an integer zero added to a real stopped libLLVM), and complex of two real vectors
		/// pairs their elements.
		/// </summary>
		[Fact]
		public void LlvmBackEndTanAngleAndComplexOfRealValues()
		{
			string output = RunProgram("quasar_llvm_builtins", "function [] = __kernel__ tan_kernel(A : vec, B : vec, C : vec, pos : int)\n    B[pos] = tan(A[pos])\n    C[pos] = angle(A[pos]) + 1.5\nendfunction\n\nfunction [] = __kernel__ complex_kernel(Z : cvec, pos : int)\n    z = complex([1.0, 2.0, 3.0] * (pos + 1), [4.0, 5.0, 6.0])\n    Z[pos] = z[2]\nendfunction\n\nfunction [] = main()\n    A = [0.5, 1.0, 0.25]\n    B = zeros(3)\n    C = zeros(3)\n    parallel_do(3, A, B, C, tan_kernel)\n    print \"tan: \", B, \" angle: \", C\n    Z = complex(zeros(3))\n    parallel_do(3, Z, complex_kernel)\n    print \"complex: \", Z\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("tan: [0.546302497386932, 1.55740773677826, 0.255341917276382] angle: [1.5, 1.5, 1.5]", output);
			Assert.Contains("complex: [3+6i, 6+6i, 9+6i]", output);
		}

		/// <summary>
		/// --llvm: a complex quotient is the dividend times the divisor's reciprocal (25/(3+4i) =
		/// 3-4i), also for a divisor without imaginary part (no NaN from dividing by it), as is a
		/// real over a complex; isinf, isnan and isfinite judge the value without its sign (-inf
		/// is infinite, the negated NaN a NaN).
		/// </summary>
		[Fact]
		public void LlvmBackEndComplexDivisionAndFiniteChecks()
		{
			string output = RunProgram("quasar_llvm_cdiv", "function [] = __kernel__ div_kernel(Z : cvec, W : cvec, Q : cvec, R : cvec, pos : int)\n    Q[pos] = Z[pos] / W[pos]\n    R[pos] = 1.0 / W[pos]\nendfunction\n\nfunction [] = __kernel__ fin_kernel(A : vec, F : vec, I : vec, N : vec, pos : int)\n    F[pos] = isfinite(A[pos])\n    I[pos] = isinf(A[pos])\n    N[pos] = isnan(-A[pos])\nendfunction\n\nfunction [] = main()\n    Q = complex(zeros(3))\n    R = complex(zeros(3))\n    parallel_do(3, [25.0 + 0.0i, 1.0 + 2.0i, 1.0 + 2.0i], [3.0 + 4.0i, 3.0 + 4.0i, -2.0 + 0.0i], Q, R, div_kernel)\n    print \"quotient: \", Q, \" reciprocal: \", R\n    A = [1.0, 1.0, -1.0, 0.0]\n    A[1..3] = A[1..3] / 0\n    F = zeros(4)\n    I = zeros(4)\n    N = zeros(4)\n    parallel_do(4, A, F, I, N, fin_kernel)\n    print \"finite: \", F, \" inf: \", I, \" nan: \", N\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("quotient: [3-4i, 0.439999997615814+0.0799999982118607i, -0.5-1i] reciprocal: [0.119999997317791-0.159999996423721i, 0.119999997317791-0.159999996423721i, -0.5+0i]", output);
			Assert.Contains("finite: [1, 0, 0, 0] inf: [0, 1, 1, 0] nan: [0, 0, 0, 1]", output);
		}

		/// <summary>
		/// --llvm: pos2indchk gives -1 for a position outside the size on either side, and a slice
		/// written through a runtime index vector puts each value at its own index only.
		/// </summary>
		[Fact]
		public void LlvmBackEndCheckedIndexAndSliceWriteThroughAnIndexVector()
		{
			string output = RunProgram("quasar_llvm_index", "function [] = __kernel__ chk_kernel(C : vec, pos : int)\n    C[pos] = pos2indchk([2, 3], [1, pos - 1])\nendfunction\n\nfunction [] = __kernel__ slice_kernel(A : mat, idx : ivec3, pos : int)\n    A[pos, idx] = [1.0, 2.0, 3.0]\nendfunction\n\nfunction [] = main()\n    C = zeros(5)\n    parallel_do(5, C, chk_kernel)\n    print \"chk: \", C\n    A = zeros(2, 100)\n    parallel_do(2, A, [2, 0, 1], slice_kernel)\n    print \"slice: \", A[0, 0..4], \" \", A[1, 0..4]\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("chk: [-1, 3, 4, 5, -1]", output);
			Assert.Contains("slice: [2, 3, 1, 0, 0] [2, 3, 1, 0, 0]", output);
		}

		/// <summary>
		/// --llvm: an object whose fields point to another object and to a vector is passed to kernels
		/// that read both and write the vector (its related objects were not registered by address when
		/// pinned, so reading the object back threw "Invalid pointer operation"), and the vector holds
		/// what the kernel wrote.
		/// </summary>
		[Fact]
		public void LlvmBackEndKernelReadsAndWritesTheFieldsOfAnObject()
		{
			string output = RunProgram("quasar_llvm_object", "type Node : mutable class\n    value : scalar\n    next : ^Node\n    data : vec\nendtype\n\nfunction [] = __kernel__ sum_kernel(a : ^Node, M : vec, pos : int)\n    M[pos] = a.value + a.next.value + a.data[pos]\nendfunction\n\nfunction [] = __kernel__ fill_kernel(a : ^Node, pos : int)\n    a.data[pos] = pos * 10\nendfunction\n\nfunction [] = main()\n    b = Node(value:=10.0, next:=nullptr, data:=zeros(1))\n    a = Node(value:=1.0, next:=b, data:=[1.0, 2.0, 3.0])\n    M = zeros(3)\n    parallel_do(3, a, M, sum_kernel)\n    parallel_do(3, a, fill_kernel)\n    print \"sum: \", M, \" data: \", a.data\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("sum: [12, 13, 14] data: [0, 10, 20]", output);
		}

		/// <summary>
		/// examples/fusion.q: {!kernel_fusion strategy="smart"} fuses the two parallel_do kernels into
		/// one (k1$0, whose C++ is main_k1_0_inner; k2 gets no kernel of its own), with the unfused values.
		/// </summary>
		[Fact]
		public void KernelFusionFusesTwoParallelDoKernels()
		{
			string output = Run(Programs.Example("fusion.q"), out int exitCode, inspectHome: home =>
			{
				string cpp = File.ReadAllText(Directory.GetFiles(Path.Combine(home, ".cache", "Quasar", "intermediate"), "fusion_*.cpp")[0]);
				Assert.Contains("main_k1_0_inner(", cpp);
				Assert.DoesNotContain("main_k2_inner(", cpp);
			});
			Assert.Contains("y: [2, 4, 6, 8] z: [3, 5, 7, 9]", output);
		}

		/// <summary>
		/// TRANSFORM_LOG_VERBOSITY_LEVEL=Pass in the user's Quasar.config.xml: every pass logs its code
		/// (single function headers too, whose exit jump lies outside the copied range), and the
		/// transform log XML of examples/fusion.q records the fusion.
		/// </summary>
		[Fact]
		public void PassVerbosityWritesTransformLogOfFusion()
		{
			string output = Run(Programs.Example("fusion.q"), out int exitCode, LogEveryPass, home =>
			{
				string log = File.ReadAllText(Directory.GetFiles(Path.Combine(home, ".cache", "Quasar", "intermediate"), "fusion_*.log.xml")[0]);
				Assert.Contains("fused 2 kernels into 1 kernel", log);
			});
			Assert.Contains("y: [2, 4, 6, 8] z: [3, 5, 7, 9]", output);
		}

		/// <summary>
		/// The advanced post optimization puts the elements of a vector assigned once into its reads
		/// with a constant index: the loop vector @c0 of a stepped loop in a kernel leaves
		/// i=(numel(A)-1) in the transform log (the assignment's target was checked for being an
		/// assignment, so nothing was ever substituted and i=@c0[0] stayed).
		/// </summary>
		[Fact]
		public void PostOptimizationSubstitutesAVectorAssignedOnce()
		{
			string output = RunProgram("quasar_kernel_alias", "function [] = __kernel__ down_kernel(A : vec'unchecked, pos : int)\n    for i=numel(A)-1..-1..0\n        A[i] = A[i] * 10 + i + 1\n    endfor\nendfunction\n\nfunction [] = main()\n    C = zeros(int(sum(ones(6))))\n    parallel_do(1, C, down_kernel)\n    print \"down: \", C\nendfunction\n", out int exitCode, prepareHome: LogEveryPass, inspectHome: home =>
			{
				string log = File.ReadAllText(Directory.GetFiles(Path.Combine(home, ".cache", "Quasar", "intermediate"), "quasar_kernel_alias_*.log.xml")[0]);
				Assert.Contains("i=(numel(A)-1)", log);
			});
			Assert.Equal(0, exitCode);
			Assert.Contains("down: [1, 2, 3, 4, 5, 6]", output);
		}

		/// <summary>
		/// A 'global matrix argument with all sizes known but the first (mat(:,4)) is flattened in the
		/// kernel: its indexed reads become A[i*4+j] and a bare A passed to numel or named in a
		/// kernel attribute stays as it is (the bare references were made indexers without index,
		/// and the compiler stopped with an internal error); size and ndims of it keep the matrix
		/// unflattened, so they still read its shape (a flat vector gave 12 and 1).
		/// </summary>
		[Fact]
		public void PartiallySizedGlobalMatrixInAKernel()
		{
			string output = RunProgram("quasar_kernel_partial", "function [] = rows(A : mat'global(:,4), B : vec)\n    for i=0..size(A,0)-1\n        B[i] = A[i, 1] + A[i, 3] * 10 + numel(A)\n    endfor\nendfunction\n\nfunction [] = dims(A : mat'global(:,4), C : mat)\n    for i=0..size(A,0)-1\n        C[i, 0] = A[i, 1]\n        C[i, 1] = size(A, 0)\n        C[i, 2] = ndims(A)\n    endfor\nendfunction\n\nfunction [] = main()\n    A = [[1.0, 2.0, 3.0, 4.0], [5.0, 6.0, 7.0, 8.0], [9.0, 10.0, 11.0, 12.0]]\n    B = zeros(3)\n    rows(A, B)\n    C = zeros(3, 3)\n    dims(A, C)\n    print \"rows: \", B, \" dims: \", C\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("rows: [54, 98, 142] dims: [[ 2,  3,  2],\n [ 6,  3,  2],\n [10,  3,  2]]", output);
		}

		/// <summary>
		/// size(x, d) in a kernel with a constant d is 1 for every dimension a scalar does not span,
		/// as on the host, with the C++ and the LLVM back-end (d = 1 and d = 2 gave 0).
		/// </summary>
		[Fact]
		public void KernelSizeOfAScalarIsOneAlongEveryDimension()
		{
			foreach (string options in new[] { "", "--llvm " })
			{
				string output = RunProgram("quasar_kernel_ssize", "function [] = __kernel__ size_kernel(y : vec, x : scalar, pos : int)\n    y[pos] = size(x, 0) + 10 * size(x, 1) + 100 * size(x, 2)\nendfunction\n\nfunction [] = main()\n    y = zeros(2)\n    parallel_do(2, y, 3.0, size_kernel)\n    print \"size: \", y\nendfunction\n", out int exitCode, options);
				Assert.Equal(0, exitCode);
				Assert.Contains("size: [111, 111]", output);
			}
		}

		/// <summary>
		/// size(x, d) in a kernel on a complex vector gives its extents as for a real vector (the
		/// compiler stopped with "The method or operation is not implemented").
		/// </summary>
		[Fact]
		public void KernelSizeOfAComplexVector()
		{
			string output = RunProgram("quasar_kernel_csize", "function [] = __kernel__ csize_kernel(y : vec, x : cvec, pos : int)\n    y[pos] = size(x, 0) + 10 * size(x, 1)\nendfunction\n\nfunction [] = main(n : int = 4)\n    y = zeros(2)\n    x = complex(ones(n), zeros(n))\n    parallel_do(2, y, x, csize_kernel)\n    print \"csize: \", y\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("csize: [41, 41]", output);
		}

		/// <summary>
		/// Tuning suggestions off (the default configuration): the automatic vectorization pass still
		/// runs, so a kernel loop declared {!auto_vectorize} and one under a true autovectorize switch
		/// are unrolled into vector code (no loop left in the C++), while a plain loop stays a loop.
		/// </summary>
		[Fact]
		public void AutoVectorizationRunsWithTuningSuggestionsOff()
		{
			string output = RunProgram("quasar_kernel_autovec", "function [] = __kernel__ declared_kernel(A : mat'unchecked, B : mat'unchecked, pos : int)\n    for i=0..7\n        {!auto_vectorize}\n        A[pos, i] = B[pos, i] * 2 + i\n    endfor\nendfunction\n\nfunction [] = __kernel__ switched_kernel(A : mat'unchecked, B : mat'unchecked, pos : int)\n    {!tuning_param name=\"$param_autovectorize\", default=true}\n    for j=0..7\n        A[pos, j] = A[pos, j] + B[pos, j] * j\n    endfor\nendfunction\n\nfunction [] = __kernel__ plain_kernel(A : mat'unchecked, pos : int)\n    for u=0..7\n        A[pos, u] = A[pos, u] + 100\n    endfor\nendfunction\n\nfunction [] = main()\n    B = ones(2, 8)\n    A = zeros(2, 8)\n    parallel_do(2, A, B, declared_kernel)\n    parallel_do(2, A, B, switched_kernel)\n    parallel_do(2, A, plain_kernel)\n    print \"A = \", A\nendfunction\n", out int exitCode, inspectHome: home =>
			{
				string cpp = File.ReadAllText(Directory.GetFiles(Path.Combine(home, ".cache", "Quasar", "intermediate"), "quasar_kernel_autovec_*.cpp")[0]);
				Assert.DoesNotContain("for (_ell_i ", cpp);
				Assert.DoesNotContain("for (_ell_j ", cpp);
				Assert.Contains("for (_ell_u ", cpp);
			});
			Assert.Equal(0, exitCode);
			Assert.Contains("A = [[102, 104, 106, 108, 110, 112, 114, 116],\n [102, 104, 106, 108, 110, 112, 114, 116]]", output);
		}

		/// <summary>
		/// A for loop in a kernel takes its upper bound once, as the host does, when the body changes
		/// the variables of the bound (n - 1, and -m of a unary minus): the C++ kernel put the bound
		/// expression into the loop condition, so each pass took it again and the loop of n - 1 ran
		/// twice instead of 4 times.
		/// </summary>
		[Fact]
		public void KernelForLoopTakesItsUpperBoundOnce()
		{
			foreach (string options in new[] { "", "--llvm " })
			{
				string output = RunProgram("quasar_kernel_ubound", "function [] = __kernel__ bound_kernel(x : vec, y : mat, pos : int)\n    n = x[pos]\n    a = 0\n    for i = 0..n-1\n        n = n - 1\n        a = a + 1\n    endfor\n    m = -x[pos]\n    b = 0\n    for i = 0..-m\n        m = m + 1\n        b = b + 1\n    endfor\n    y[pos, 0] = a\n    y[pos, 1] = b\nendfunction\n\nfunction [] = main()\n    x = [4.0, 3.0]\n    y = zeros(2, 2)\n    parallel_do(2, x, y, bound_kernel)\n    print \"passes: \", y\nendfunction\n", out int exitCode, options);
				Assert.Equal(0, exitCode);
				Assert.Contains("passes: [[4, 5],\n [3, 4]]", output);
			}
		}

		/// <summary>
		/// --llvm: rsqrt in a kernel is 1/sqrt(x) (it gave x), mean of a vector argument divides its
		/// sum by its element count (it divided by 0 and gave Infinity), and minus a vec3 negates it
		/// (the vector came back unchanged).
		/// </summary>
		[Fact]
		public void LlvmBackEndRsqrtMeanOfAVectorAndNegatedVec3()
		{
			string output = RunProgram("quasar_llvm_rsqrt_mean", "function [] = __kernel__ real_kernel(A : vec, x : vec, B : vec, C : vec, D : vec, pos : int)\n    B[pos] = rsqrt(A[pos])\n    C[pos] = mean(x)\n    v = [A[pos], 2.0, 3.0]\n    w = -v\n    D[pos] = w[0] + 10 * w[1]\nendfunction\n\nfunction [] = main(n : int = 5)\n    B = zeros(3)\n    C = zeros(3)\n    D = zeros(3)\n    parallel_do(3, [4.0, 1.0, 16.0], linspace(1, n, n), B, C, D, real_kernel)\n    print \"rsqrt: \", B, \" mean: \", C, \" neg: \", D\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("rsqrt: [0.5, 1, 0.25] mean: [3, 3, 3] neg: [-24, -21, -36]", output);
		}

		/// <summary>
		/// --llvm: mean and sum of a complex vec3 in a kernel add its complex elements (the scalar lanes
		/// were added, and libLLVM crashed), and mean divides the imaginary part too.
		/// </summary>
		[Fact]
		public void LlvmBackEndMeanAndSumOfAComplexVector()
		{
			string output = RunProgram("quasar_llvm_cmean", "function [] = __kernel__ complex_kernel(M : cvec, S : cvec, pos : int)\n    z = complex([1.0, 3.0, 5.0] * (pos + 1), [2.0, 4.0, 6.0])\n    M[pos] = mean(z)\n    S[pos] = sum(z)\nendfunction\n\nfunction [] = main()\n    M = complex(zeros(3))\n    S = complex(zeros(3))\n    parallel_do(3, M, S, complex_kernel)\n    print \"mean: \", M, \" sum: \", S\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("mean: [3+4i, 6+4i, 9+4i] sum: [9+12i, 18+12i, 27+12i]", output);
		}

		/// <summary>
		/// {!kernel_tiling mode="local"} turns a ternary into an if; with equal arms it kept only the
		/// arm, so a condition that assigns ((B[i] += 1) > 0) was never evaluated and B stayed 0.
		/// </summary>
		[Fact]
		public void KernelTilingEvaluatesATernaryConditionWithEqualArms()
		{
			string output = RunProgram("quasar_kernel_tern", "function [] = main()\n    A = zeros(8)\n    B = zeros(8)\n    {!parallel for}\n    for i = 0..7\n        {!kernel_tiling dims=4; mode=\"local\"}\n        A[i] = (B[i] += 1) > 0 ? i * 2 : i * 2\n    endfor\n    print \"A: \", A, \" B: \", B\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("A: [0, 2, 4, 6, 8, 10, 12, 14] B: [1, 1, 1, 1, 1, 1, 1, 1]", output);
		}

		/// <summary>
		/// {!function_transform enable="imperfectloop"} widens a triangular nest (j=i..2, j=0..i) to
		/// the full square and guards the body with the original bounds of j; the guard was strict
		/// (j > i, j < i), so the diagonal iterations j == i were lost.
		/// </summary>
		[Fact]
		public void ImperfectLoopTriangularNestKeepsItsBoundIterations()
		{
			string output = RunProgram("quasar_loop_triangle", "function [] = main()\n    {!function_transform enable=\"imperfectloop\"}\n    A = zeros(3, 3)\n    for i=0..2\n        for j=i..2\n            A[i, j] = A[i, j] + 1\n        endfor\n    endfor\n    B = zeros(3, 3)\n    for i=0..2\n        for j=0..i\n            B[i, j] = B[i, j] + 1\n        endfor\n    endfor\n    print \"A: \", A, \" B: \", B\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("A: [[1, 1, 1],\n [0, 1, 1],\n [0, 0, 1]] B: [[1, 0, 0],\n [1, 1, 0],\n [1, 1, 1]]", output);
		}

		/// <summary>
		/// {!unroll times=4} on kernel loops whose range, known only at run time, is empty (5 up to 1,
		/// 1 down to 5): the remainder loop started at (upper+1) - (upper+1-lower) mod 4, which the
		/// C++ mod (sign of the divisor) put inside the range, so A[1] and A[5] were each
		/// incremented once; both loops now run no iteration.
		/// </summary>
		[Fact]
		public void UnrolledLoopsOverAnEmptyRangeRunNoIteration()
		{
			string output = RunProgram("quasar_kernel_unroll_empty", "function [] = __kernel__ up_kernel(A : vec'unchecked, pos : int)\n    for i=5..numel(A)-9\n        {!unroll times=4}\n        A[i] = A[i] + 1\n    endfor\nendfunction\n\nfunction [] = __kernel__ down_kernel(A : vec'unchecked, pos : int)\n    for i=numel(A)-9..-1..5\n        {!unroll times=4}\n        A[i] = A[i] + 1\n    endfor\nendfunction\n\nfunction [] = main()\n    n = int(sum(ones(10)))\n    B = zeros(n)\n    parallel_do(1, B, up_kernel)\n    C = zeros(n)\n    parallel_do(1, C, down_kernel)\n    print \"up: \", B, \" down: \", C\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("up: [0, 0, 0, 0, 0, 0, 0, 0, 0, 0] down: [0, 0, 0, 0, 0, 0, 0, 0, 0, 0]", output);
		}

		/// <summary>
		/// --llvm, {!unroll times=4} on a kernel loop whose bounds are known only at run time: the
		/// unrolled loop and its remainder named their bound variables alike (@t10000), an int
		/// vector [lower, step, upper] and an int upper bound, so the kernel did not compile
		/// ("Cannot redefine the type of variable").
		/// </summary>
		[Fact]
		public void UnrolledLoopWithBoundsKnownAtRunTimeCompilesWithLlvm()
		{
			string output = RunProgram("quasar_llvm_unroll", "function [] = __kernel__ up_kernel(A : vec'unchecked, pos : int)\n    for i=1..numel(A)-1\n        {!unroll times=4}\n        A[i] = A[i] + i\n    endfor\nendfunction\n\nfunction [] = main()\n    B = zeros(int(sum(ones(10))))\n    parallel_do(1, B, up_kernel)\n    print \"up: \", B\nendfunction\n", out int exitCode, "--llvm ");
			Assert.Equal(0, exitCode);
			Assert.Contains("up: [0, 1, 2, 3, 4, 5, 6, 7, 8, 9]", output);
		}

		/// <summary>
		/// A constant sequence with a descending step indexed by a non-constant scalar in a kernel,
		/// (10..-2..0)[pos], reads index*step+from (the multiply by the step was left out for a
		/// step below 1, so it gave pos+10).
		/// </summary>
		[Fact]
		public void KernelIndexIntoADescendingSequence()
		{
			string output = RunProgram("quasar_kernel_downseq", "function [] = __kernel__ down_kernel(y : vec, pos : int)\n    y[pos] = (10..-2..0)[pos]\nendfunction\n\nfunction [] = main()\n    y = zeros(5)\n    parallel_do(5, y, down_kernel)\n    print \"down: \", y\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("down: [10, 8, 6, 4, 2]", output);
		}

		/// <summary>
		/// A conditional `c ? a : b` in a kernel, with an int variable and an int comparison as the
		/// condition, with the C++ and the LLVM back-end (the kernel compiler stopped at the start of
		/// each branch with "The operator OP_LAZYEXPR_START is not implemented!").
		/// </summary>
		[Fact]
		public void KernelConditionalWithAnIntCondition()
		{
			foreach (string options in new[] { "", "--llvm " })
			{
				string output = RunProgram("quasar_kernel_ternary", "function [] = __kernel__ tern_kernel(M : vec, pos : int)\n    i : int = pos - 1\n    M[pos] = (i ? 5 : 6) + 10 * ((pos == 2) ? 1 : 0)\nendfunction\n\nfunction [] = main()\n    M = zeros(3)\n    parallel_do(3, M, tern_kernel)\n    print \"ternary: \", M\nendfunction\n", out int exitCode, options);
				Assert.Equal(0, exitCode);
				Assert.Contains("ternary: [5, 6, 15]", output);
			}
		}

		/// <summary>
		/// pos2indchk and pos2ind in a kernel with a constant size vector of all ones and a position
		/// that is not constant, with the C++ and the LLVM back-end: a position outside gives -1 (the
		/// advanced post optimization took out every size of 1 from pos2indchk, found no size left
		/// and the compiler stopped with an internal error).
		/// </summary>
		[Fact]
		public void KernelPositionToIndexWithAllSizesOne()
		{
			foreach (string options in new[] { "", "--llvm " })
			{
				string output = RunProgram("quasar_kernel_pos2ind1", "function [] = __kernel__ index_kernel(y : vec, pos : int)\n    y[pos] = pos2indchk([1,1], [0, pos]) + 10 * pos2ind([1,1], [0, pos])\nendfunction\n\nfunction [] = main()\n    y = zeros(3)\n    parallel_do(3, y, index_kernel)\n    print \"index: \", y\nendfunction\n", out int exitCode, options);
				Assert.Equal(0, exitCode);
				Assert.Contains("index: [0, 9, 19]", output);
			}
		}
	}
}
