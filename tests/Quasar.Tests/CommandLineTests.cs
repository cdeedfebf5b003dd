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
			string version = Programs.Quasar("--version", Path.GetTempPath(), out exitCode);
			Assert.Contains("CUDA: no device found", version);
			// The runtime declares the compiler's version (1.0.*), not none.
			Assert.Contains("Quasar runtime 1.0.", version);
			Programs.Quasar("--cpu", Path.GetTempPath(), out exitCode);
			Assert.NotEqual(0, exitCode);
		}

		[Fact]
		public void PortWithoutANumberIsAUsageError()
		{
			// --port needs its number: without one the command line is refused, the program does
			// not crash.
			int exitCode;
			string output = Programs.Quasar("--port", Path.GetTempPath(), out exitCode);
			Assert.Equal(1, exitCode);
			Assert.Contains("could not parse command line", output);
			Assert.DoesNotContain("Unhandled Exception", output);
		}

		/// <summary>Writes program to prog.q in a fresh folder and runs Quasar.exe (options first) on it (HOME: home, or a fresh folder when null).</summary>
		static string Run(string program, out int exitCode, string options = "", string home = null)
		{
			string dir = Programs.NewDir();
			File.WriteAllText(Path.Combine(dir, "prog.q"), program);
			try { return Programs.Quasar(options + " prog.q", dir, out exitCode, home); }
			finally { Directory.Delete(dir, true); }
		}

		[Fact]
		public void SlicingWithRanges()
		{
			// A range or a vector of indices selects several elements; only an indexer over a
			// constant vector or range expression ((3..6)[1]) folds to one element.
			string output = Run("v = [5.0, 6.0, 7.0, 8.0]\nprint v[1..2]\nM = [[1.0, 2.0], [3.0, 4.0]]\nprint M[0..1, 1]\nprint M[[0,1], 1]\nprint (3..6)[1], [5,6,7][2]\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("[6, 7]\n[[2], [4]]\n[[2], [4]]\n47\n", output);
		}

		[Fact]
		public void Log10OfComplexValues()
		{
			string output = Run("print log10(-100+0i), \" \", log10(complex([1000, 0.01]))\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("2+1.36437635384184i [3+0i, -2+0i]\n", output);
		}

		[Fact]
		public void FieldsOfUserTypesAreWritten()
		{
			// A field write changes the object, also through a function argument or another name.
			string output = Run("type point : mutable class\n    x : scalar\n    y : scalar\nendtype\n" +
				"function [] = scale(q : point, s)\n    q.y = q.y * s\n    a = q\n    a.x = 7\nendfunction\n" +
				"p = point(x:=3, y:=4)\np.x = p.x * 2\nprint p.x\nscale(p, 10)\nprint p.x, \" \", p.y\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("6\n7 40\n", output);
		}

		[Fact]
		public void TypeMismatchesAreCompileErrors()
		{
			int exitCode;
			string output = Run("x : int = 3\nx = \"text\"\nprint x\n", out exitCode, "--compile_only");
			Assert.NotEqual(0, exitCode);
			Assert.Contains("Line 2: `x`: the type of the rhs `string'const` does not match its definition `int`!", output);
			output = Run("v = [1.0, 2.0]\nv[0] = \"abc\"\n", out exitCode, "--compile_only");
			Assert.NotEqual(0, exitCode);
			Assert.Contains("Line 2: Type mismatch for assignment: cannot convert from `string'const` to `scalar`!", output);
			// Accepted conversions still compile: an int into a scalar, a lambda into a function type.
			output = Run("y : scalar = 1\ny = 2\nf : [scalar -> scalar] = x -> 2*x\nprint y, f(3)\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("26", output);
			// type(x, "name") reads the type name once and gives 1 or 0 (it had looped forever).
			output = Run("a = [0, 0, 0]\nb = int([1, 2, 3])\nprint type(a, \"vec3\"), type(a, \"string\"), type(b, \"ivec3\"), type(b, \"vec3\"), type(a, scalar)\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("10100", output);
		}

		[Fact]
		public void SizesOnlyKnownAtRunTimeArePrinted()
		{
			// Types with a size ':' known only at run time are printed while compiling (no
			// internal error "Specified cast is not valid").
			string output = Run("function [] = f(x)\n    print size(x)\nendfunction\nH = 4\nW = 5\nf(cube[uint8](H, W, 3))\n" +
				"img = repmat(linspace(0,255,96),[64,1])\nimshow(img)\nprint size(img)\n", out int exitCode, "--silent");
			Assert.Equal(0, exitCode);
			Assert.Contains("[4, 5, 3]\n[64, 96]", output);
		}

		[Fact]
		public void LoopsCarryingValuesRunSerially()
		{
			// The loops are made kernels (the iterator unused in the body, a value carried
			// between iterations), and give the serial result.
			string output = Run("a = 0\nb = 1\nfor i = 1..10\n    t = a + b\n    a = b\n    b = t\nendfor\nprint b\n" +
				"z = 0\nfor k = 1..3\n    z = z*2 + k\nendfor\nprint z\n" +
				"w = 0\n{!serial for}\nfor m = 1..3\n    w = w*2 + m\nendfor\nprint w\n" +
				// Two carried values passed on through each other, over a range known only at run
				// time and a stepped one (the kernel printed them inlined into themselves: segfault).
				"function y : scalar = f(x : scalar, n : int, s : int)\n    a = 0.0\n    b = 1.0\n    y = 0.0\n" +
				"    for k = 1..s..n\n        a += b\n        y += x*k*b\n        b = a\n        a = 0.0\n    endfor\nendfunction\n" +
				"print f(2.0, 3, 1), \" \", f(1.0, 5, 2)\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("89\n", output);
			Assert.Contains("11\n11\n", output);
			Assert.Contains("12 9\n", output);
		}

		[Fact]
		public void EmptySteppedLoopLeavesItsIteratorPastTheLastValue()
		{
			// The empty loop is removed and the iterator gets the value the loop leaves: 0, 4 and 8
			// run, so 12 (it was 8 when the range was a whole number of steps).
			string output = Run("function y = f()\n    i = 0\n    for i = 0..4..8\n    endfor\n    y = i\nendfunction\nprint \"i = \", f()\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("i = 12\n", output);
		}

		[Fact]
		public void RepeatUntilTrueRunsItsBodyOnce()
		{
			// The loop's always-true test is removed, not the statement after it (the program then
			// failed at run time).
			string output = Run("function y = f(n)\n    y = 0\n    repeat\n        y = y + n\n    until true\n    y = y * 2\nendfunction\nprint \"f = \", f(3)\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("f = 6\n", output);
		}

		[Fact]
		public void AnAliasTypeFollowedByAnIfCompiles()
		{
			// The jump right after the type statement was looked at again and again: the compiler
			// hung.
			string output = Run("type myvec : vec\nif rand() > 2\n    print \"big\"\nendif\nprint \"done\"\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("done\n", output);
		}

		[Fact]
		public void BreakAndContinueInRepeatLoops()
		{
			// break goes to the statement right after `until` (it skipped it), continue to the
			// `until` test (it ran the statement before the loop again), and a label on a repeat
			// stays with it, not with the loop that opens its body. A repeat on the first line
			// compiles (it was a null reference).
			string output = Run("function [] = main()\n    s = 0\n    i = 0\n    t = 0\n    t += 1\n    repeat\n        i += 1\n" +
				"        if i == 2\n            continue\n        endif\n        if i == 4\n            break\n        endif\n        s += i\n    until i >= 10\n" +
				"    print \"s = \", s, \", t = \", t\n    k = 0\n    outer:\n    repeat\n        while true\n            k += 1\n            break outer\n" +
				"        endwhile\n        k += 100\n    until k > 1000\n    print \"k = \", k\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("s = 4, t = 1\nk = 1\n", output);
			output = Run("repeat\n    v = [1, 2]\n    v[0] += 1\nuntil v[0] > 1\nprint \"v = \", v\n", out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("v = [2, 2]\n", output);
		}

		[Fact]
		public void VariablesAssignedInAFunctionAreLocal()
		{
			// x = 5 and the function's own for k make local variables; the globals keep their
			// values. A global read first is a closure variable, which the function cannot change.
			string output = Run("x = 1\nfor k = 0..1\n    x = x + k\nendfor\n" +
				"function y = f()\n    x = 5\n    y = x * 3\nendfunction\n" +
				"function y = g()\n    y = 0\n    for k = 1..3\n        y += k\n    endfor\nendfunction\n" +
				"print f(), \" \", g(), \" \", x\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("15 6 2\n", output);
			output = Run("x = 1\nfunction y = h()\n    y = x\n    x = 7\nendfunction\nprint h()\n", out exitCode);
			Assert.NotEqual(0, exitCode);
			Assert.Contains("Line 4: Variable `x` is already used as a closure variable on line 3.", output);
		}

		[Fact]
		public void LoopsCallingBuiltinsWithoutKernelVersionRunSerially()
		{
			// linspace has no kernel version, so its loop is not made a kernel (it was, and the
			// kernel compiler did not know linspace); sin, exp and abs still parallelise.
			string output = Run("img = zeros(64, 96)\nfor m = 0..63\n    img[m, :] = linspace(0, 1, 96)\nendfor\nprint img[5, 95], \" \", sum(img)\n" +
				"v = zeros(4)\nfor i = 0..3\n    v[i] = sin(0) + exp(0) + abs(-i)\nendfor\nprint v\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.DoesNotContain("Line 2: Automatic parallelization", output);
			Assert.Contains("Line 7: Automatic parallelization of the 1-dim FOR loop", output);
			Assert.Contains("1 3072\n[1, 2, 3, 4]\n", output);
		}

		[Fact]
		public void DoubledAssignmentIsASyntaxError()
		{
			string output = Run("a = 1\nx = = 1\nprint a\n", out int exitCode);
			Assert.NotEqual(0, exitCode);
			// The line is shown as it is, not joined to the lines read after it.
			Assert.Contains("Line 2: Missing second argument for '='!\nx = = 1\n", output);
		}

		[Fact]
		public void ReductionsAndPowersInParallelisedLoops()
		{
			// A max reduction (max_assign was not implemented), ^ in a kernel (OP_POW was not a
			// kernel operator), a kernel lambda writing a global matrix ('Undefined variable A') and
			// a small-vector reduction (its atomic call did not compile in C++).
			string output = Run("v = [3.0, 9.0, 2.0, 7.0]\nm = 0\nfor i = 0..numel(v)-1\n    m = max(m, v[i])\nendfor\n" +
				"y = zeros(4)\nfor j = 0..3\n    y[j] = v[j]^2\nendfor\n" +
				"A = zeros(4)\ng = __kernel__ (pos : int) -> A[pos] = pos * 2\nparallel_do(4, g)\n" +
				"x = [1.0, 2.0, 3.0]\nb = [1.0, 1.0, 1.0]\nz = [0.0, 0.0, 0.0]\nfor k = 0..2\n    z += x*2*b[k]\nendfor\n" +
				"print m, \" \", y, \" \", A, \" \", z\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("9 [9, 81, 4, 49] [0, 2, 4, 6] [6, 12, 18]\n", output);
		}

		[Fact]
		public void CatchHandlesErrorsOfCalledFunctionsAlsoUnderTheProfiler()
		{
			// An argument of the wrong type is caught by the caller, which goes on in its own scope;
			// under the profiler a handled error does not end the program either, however many
			// errors a loop catches.
			string program = "function y = twice(x : scalar)\n    y = 2 * x\nendfunction\n" +
				"function [] = main()\n    a = 5\n    c = cell(1)\n    c[0] = \"text\"\n" +
				"    try\n        b = twice(c[0])\n    catch e\n        print \"caught\"\n    endtry\n" +
				"    n = 0\n    for i = 1..100000\n        try\n            error \"boom\"\n        catch e\n            n += 1\n        endtry\n    endfor\n" +
				"    print \"a = \", a, \", \", twice(a), \", n = \", n\nendfunction\n";
			foreach (string options in new[] { "", "--profile" })
			{
				string output = Run(program, out int exitCode, options);
				Assert.Equal(0, exitCode);
				Assert.Contains("caught\na = 5, 10, n = 100000\n", output);
			}
		}

		[Fact]
		public void LargeIntegerLiteralsBecomeScalars()
		{
			// A decimal literal beyond the int range is read as a double, as hex literals are.
			string output = Run("x = 3000000000\nprint x + 1\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("3000000001\n", output);
		}

		[Fact]
		public void SavedConfigurationKeepsItsPlaceholders()
		{
			// The configuration written to a new home keeps ${ASSEMBLY_DIR}, not this machine's path.
			string home = Programs.NewDir("quasar-home-");
			try
			{
				string output = Run("print 1 + 1\n", out int exitCode, home: home);
				Assert.Equal(0, exitCode);
				string config = File.ReadAllText(Path.Combine(home, ".config", "Quasar", "Quasar.config.xml"));
				Assert.Contains("<value>${ASSEMBLY_DIR}/include</value>", config);
			}
			finally
			{
				Directory.Delete(home, true);
			}
		}

		[Fact]
		public void ComplexMatrixComparedWithARealScalarGivesAMatrix()
		{
			// z == 1 and 2 != z are element-wise, so sum adds their elements (the result was
			// tagged as a scalar and sum gave it back whole).
			string output = Run("z = complex([1.0, 2.0, 3.0], [0.0, 0.0, 1.0])\nprint sum(z == 1), \" \", sum(2 != z)\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("1+0i 2+0i\n", output);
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

		[Fact]
		public void CastToUint32KeepsValuesAboveTheIntRange()
		{
			// 3000000000 fits in uint32: it went through an int conversion and printed -1294967296.
			string output = Run("x = [3000000000.0]\nprint cast(x[0], uint32)\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("3000000000\n", output);
		}

		[Fact]
		public void RepmatOfAComplexScalar()
		{
			// The complex constant matrix was allocated with the real element type and threw.
			string output = Run("w = [1+2i]\nprint repmat(w[0], [2, 2])\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("[[1+2i, 1+2i],\n [1+2i, 1+2i]]\n", output);
		}

		[Fact]
		public void SqueezeDropsTheSingletonDimensionsOfItsType()
		{
			// The squeezed type had rank 2 but the size flags of all four input dimensions, and
			// size printed [5, 3, 1, 1].
			string output = Run("c = zeros(1, 5, 1, 3)\nprint size(squeeze(c))\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("[5, 3]\n", output);
		}

		[Fact]
		public void NegativeScalarIsTrue()
		{
			// Any nonzero scalar is true as a condition, -1 as well as 2 (-1 was false).
			string output = Run("v = [-1.0, 0.0, 2.0]\nprint v[0] ? 1 : 2, v[1] ? 1 : 2, v[2] ? 1 : 2\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("121\n", output);
		}

		[Fact]
		public void ABooleanVariableDecidesAnIf()
		{
			// A bare variable as the condition is checked through its type (it was evaluated as a
			// function name, and the compiler stopped with an internal error).
			string output = Run("function [] = main()\n    for i = 0..2\n        b = i > 1\n        if b\n            print \"yes \", i\n" +
				"        else\n            print \"no \", i\n        endif\n    endfor\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("no 0\nno 1\nyes 2\n", output);
		}

		[Fact]
		public void InlinedCallsOfAFunctionAndOfALambda()
		{
			// $inline(f)(x) puts the body in place of the call, for a function and for a lambda with a
			// captured variable (the compiler stopped with an internal error).
			string output = Run("function y = sq(x)\n    y = x * x\nendfunction\nfunction [] = main()\n    a = 2\n    f = x -> a * x\n" +
				"    for i = 0..2\n        print $inline(sq)(i), \" \", $inline(f)(i)\n    endfor\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("0 0\n1 2\n4 4\n", output);
		}

		[Fact]
		public void FileFunctionsOverwriteAndReadEmptyCsvFields()
		{
			// copyfile and movefile replace an existing output (they threw "File already exists");
			// csvread reads an empty field or line as 0 (it threw a format exception).
			string dir = Programs.NewDir();
			try
			{
				File.WriteAllText(Path.Combine(dir, "a.txt"), "new");
				File.WriteAllText(Path.Combine(dir, "b.txt"), "old");
				File.WriteAllText(Path.Combine(dir, "c.txt"), "old");
				File.WriteAllText(Path.Combine(dir, "e.csv"), "1,2,3\n4,,6\n\n7,8.5,9\n");
				File.WriteAllText(Path.Combine(dir, "prog.q"), "copyfile(\"a.txt\", \"b.txt\")\nmovefile(\"a.txt\", \"c.txt\")\nprint csvread(\"e.csv\")\n");
				string output = Programs.Quasar("prog.q", dir, out int exitCode);
				Assert.Equal(0, exitCode);
				Assert.Contains("[[  1,   2,   3],\n [  4,   0,   6],\n [  0,   0,   0],\n [  7, 8.5,   9]]\n", output);
				Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "b.txt")));
				Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "c.txt")));
				Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
			}
			finally { Directory.Delete(dir, true); }
		}

		[Fact]
		public void ForLoopOverAnArrayVisitsEveryElement()
		{
			// The counter runs up to numel-1 inclusive: the last element is visited and a
			// one-element array runs once (it stopped before the last element).
			string output = Run("s = 0\nfor x = [3.0, 4.0, 5.0]\n    s += x\nendfor\nt = 0\nfor y = [7.0]\n    t += y\nendfor\nprint s, \" \", t\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("12 7\n", output);
		}

		[Fact]
		public void JsonOutputParsesWithQuotesAndBackslashes()
		{
			// The JSON writer of the command line: a single quote in the OpenCL code and a
			// backslash in a string constant give valid JSON (they were written as \' and \).
			var program = new Quasar.Compiler.CompiledProgram() { module_name = "prog" };
			program.instructions = new[] { new Quasar.Compiler.Instruction(Quasar.Compiler.InstructionTypes.II_EXPRESSION, new Quasar.Compiler.LineNumberRange(),
				new Quasar.Compiler.Expressions.PostFixExpression(new[] { new Quasar.Compiler.Expressions.Symbol("C:\\data\\a.tif") })) };
			var writer = new StringWriter();
			new Quasar.Compiler.Formatters.JsonFormatter(writer).Write(program, "char c = 'x';");
			var reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(System.Text.Encoding.UTF8.GetBytes(writer.ToString()), System.Xml.XmlDictionaryReaderQuotas.Max);
			var root = System.Xml.Linq.XElement.Load(reader);
			Assert.Equal("char c = 'x';", (string)root.Element("opencl_code"));
			Assert.Contains("C:\\data\\a.tif", root.Value);
		}

		[Fact]
		public void ControlFlowWalkStopsAtTheEndOfItsRange()
		{
			// A jump in the range leads past its end and the node after the range is a jump too:
			// the walk stops at the end (it followed that jump, was put back on it and hung).
			var list = new Quasar.Compiler.InstructionList();
			var jump = new Quasar.Compiler.InstructionNodes.JumpAlways(new Quasar.Compiler.LineNumberRange());
			var next = new Quasar.Compiler.InstructionNodes.JumpAlways(new Quasar.Compiler.LineNumberRange());
			list.AddLast(jump);
			list.AddLast(next);
			jump.JumpTarget = next.JumpTarget = list.AddNop(new Quasar.Compiler.LineNumberRange());
			var range = Quasar.Compiler.InstructionRange.Single(jump);
			Quasar.Compiler.InstructionNode node = jump;
			var walk = System.Threading.Tasks.Task.Run(() => range.SkipLocalFunctionsAndControlFlow(ref node));
			Assert.True(walk.Wait(10000), "the walk did not stop");
			Assert.True(walk.Result);
			Assert.Same(next, node);
		}

		[Fact]
		public void RecordedArraySizesCompareWhole()
		{
			// Array sizes recorded as a constant scalar or as vectors that differ after their first
			// element: 4 and 4 are equal and [n, 2] and [n, 3] are not (the first child of each was
			// compared, which threw for a scalar and gave equal for the vectors).
			var sizes = new Quasar.Compiler.CodeFactory.Transforms.PropagateArraySize.State();
			sizes.Add("a", Quasar.Compiler.Expressions.ExpressionTreeNodeUtils.MakeConstant(4));
			sizes.Add("b", Quasar.Compiler.Expressions.ExpressionTreeNodeUtils.MakeConstant(4));
			sizes.Add("c", Quasar.Compiler.Expressions.ExpressionTree.Parse("[n, 2]"));
			sizes.Add("d", Quasar.Compiler.Expressions.ExpressionTree.Parse("[n, 3]"));
			Assert.True(sizes.IsSizeEqual("a", "b"));
			Assert.False(sizes.IsSizeEqual("c", "d"));
		}

		[Fact]
		public void DividingAProductOfThreeFactorsByOne()
		{
			// (a*b*c)/b as one product of three factors simplifies to a*c (the kept factors were
			// left without the multiply between them).
			var expr = Quasar.Compiler.Expressions.ExpressionTree.Parse("(a*b)/b");
			var product = expr.children[0];
			product.children = new[] { product.children[0], product.children[1], Quasar.Compiler.Expressions.ExpressionTree.Parse("c") };
			product.children[2].parent = product;
			Quasar.Compiler.CodeFactory.Transforms.SimpleAlgebraicSimplification.Process(expr, false);
			Assert.Equal(Quasar.Compiler.Expressions.ExpressionTree.Parse("a*c").ToString(), expr.ToString());
		}

		[Fact]
		public void NumelOfAMatrixElementInAFunction()
		{
			// numel(A[i, 2]) with a non-constant index is 1 (the product of the counts per index was
			// built with its multiply before the second factor, and the compiler stopped with an
			// internal error).
			string output = Run("function [] = main(i : int = 1)\n    A = ones(3, 3)\n    print \"numel: \", numel(A[i, 2])\nendfunction\n", out int exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains("numel: 1\n", output);
		}

		[Fact]
		public void VariadicStringReductionIsFoundForMoreArguments()
		{
			// A reduction with a replacement text and the IsVariadic flag is stored under the
			// variadic key, so it is found for a call with more arguments than its pattern (the
			// flags were set after it was stored, under the key of exactly two arguments).
			var optimizer = new Quasar.Compiler.Expressions.ExpressionOptimizer();
			optimizer.Add("f(a, b)", "a,...b", Quasar.Compiler.Expressions.ExpressionTreeNode.Flags.IsVariadic, "g(a, b)");
			Assert.NotEmpty(optimizer.FindFunction("f", 3));
		}

		[Fact]
		public void ErasedMacroIsNotWritten()
		{
			// A macro definition erased into a Nop writes nothing, like every other erased node (it
			// wrote its keyword, a null expression and a jump to its end).
			var list = new Quasar.Compiler.InstructionList();
			var macro = new Quasar.Compiler.InstructionNodes.Macro(new Quasar.Compiler.LineNumberRange(),
				(Quasar.Compiler.Expressions.ExpressionTreeNode)new Quasar.Compiler.Expressions.PostFixExpression(new[] { new Quasar.Compiler.Expressions.Symbol("m") }));
			list.AddLast(macro);
			macro.ExitJump = list.AddNop(new Quasar.Compiler.LineNumberRange());
			macro.Erase();
			var program = new Quasar.Compiler.CompiledProgram();
			list.StoreInstructionArray(false, program);
			Assert.DoesNotContain(program.instructions, ins => ins.keyword == Quasar.Compiler.KeywordTypes.KW_MACRO || ins.type != Quasar.Compiler.InstructionTypes.II_KEYWORD);
		}
	}
}
