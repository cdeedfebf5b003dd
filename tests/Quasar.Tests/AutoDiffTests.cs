using Xunit;

namespace Quasar.Tests
{
	/// <summary>
	/// The automatic-differentiation plug-in (Quasar.CompMath.dll) as a program uses it: the program
	/// imports it, the compiler resolves $diff and $hessian symbolically, and the program prints the
	/// derivative's values (run through Quasar.exe as in ModuleProgramTests).
	/// </summary>
	public class AutoDiffTests
	{
		const string Import = "import \"Quasar.CompMath.dll\"\n";

		[Fact]
		public void DiffOfAScalarExpressionGivesTheAnalyticDerivativeAtAPoint()
		{
			string output = ModuleProgramTests.Run(Import + @"function y = f(x)
    y = $diff(sin(x)*x^2, x)
end
print ""d = "", f(1.5), "" analytic = "", cos(1.5)*1.5^2 + 2*1.5*sin(1.5)
");
			Assert.Contains("d = 3.15164366356449 analytic = 3.15164366356449", output);
		}

		[Fact]
		public void DiffOfTheConjugateOfAComplexScalarIsZero()
		{
			// Same convention as the real, imag and abs rules: d conj(z)/dz = 0.
			string output = ModuleProgramTests.Run(Import + @"function y = f(z : cscalar)
    y = $diff(conj(z), z)
end
print ""d = "", f(1.0 + 2.0j)
");
			Assert.Contains("d = 0\n", output);
		}

		[Fact]
		public void DiffOfASumOverAVectorGivesTheGradient()
		{
			string output = ModuleProgramTests.Run(Import + @"function y = g(x : vec)
    y = $diff(sum(x.^3 + 2*x), x)
end
print ""g = "", g([1.0, 2.0, 3.0])
");
			Assert.Contains("g = [5, 14, 29]", output);
		}

		[Fact]
		public void HessianOfAQuadraticFormGivesItsMatrixPlusItsTranspose()
		{
			string output = ModuleProgramTests.Run(Import + @"function [] = main()
    A = [[2.0, 1.0], [0.0, 3.0]]
    x = [1.0, 2.0]
    H = $hessian(x*A*transpose(x), x)
    print ""H = "", H
end
");
			Assert.Contains("H = [[4, 1],", output);
			Assert.Contains("[1, 6]]", output);
		}

		[Fact]
		public void GradientOfASumOfAUserVectorFunctionRunsItsBackwardSweepWithAMultiplier()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : vec = f(x : vec)
    y = x .* x
end
function y = g(x : vec)
    y = $diff(sum(f(x)), x)
end
print ""g = "", g([1.0, 2.0, 3.0])
");
			Assert.Contains("g = [2, 4, 6]", output);
		}

		[Fact]
		public void HessianOfAnElementwiseSumIsItsDiagonal()
		{
			string output = ModuleProgramTests.Run(Import + @"function H = h(x : vec)
    H = $hessian(sum(x.^3), x)
end
print ""H = "", h([1.0, 2.0])
");
			Assert.Contains("H = [6, 12]", output);
		}

		[Fact]
		public void GradientOfAQuadraticFormTransposesTheLeftFactor()
		{
			string output = ModuleProgramTests.Run(Import + @"function g = grad(x : vec, A : mat)
    g = $diff(x*A*transpose(x), x)
end
print ""g = "", grad([1.0, 2.0], [[2.0, 1.0], [0.0, 3.0]])
");
			Assert.Contains("g = [6, 13]", output);
		}

		[Fact]
		public void DiffOfAUserFunctionGeneratesItsDerivativeFunction()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : scalar = f(x : scalar)
    t = cos(x) - x^2
    y = t + exp(x) / x
end
function y = df(x : scalar)
    y = $diff(f(x), x)
end
print ""df = "", df(2.0), "" analytic = "", -sin(2.0) - 2*2.0 + exp(2.0)/2.0 - exp(2.0)/4.0
");
			Assert.Contains("df = -3.06203340209302 analytic = -3.06203340209302", output);
		}

		[Fact]
		public void GradientOfASumOfABuiltInFunctionIsItsElementwiseDerivative()
		{
			string output = ModuleProgramTests.Run(Import + @"function y = g(x : vec)
    y = $diff(sum(sin(x)), x)
end
print ""g = "", g([0.0, 0.0]), "" "", g([1.0, 2.0]) - cos([1.0, 2.0])
");
			Assert.Contains("g = [1, 1] [0, 0]", output);
		}

		[Fact]
		public void HessianFromATwoArgumentFunctionIsAssignedToAVariable()
		{
			string output = ModuleProgramTests.Run(Import + @"function H = hquad(x : vec, A : mat)
    H = $hessian(x*A*transpose(x), x)
end
H = hquad([1.0, 2.0], [[1.0, 2.0], [0.0, 1.0]])
print ""H = "", H
");
			Assert.Contains("H = [[2, 2],", output);
		}

		[Fact]
		public void DiffAsAPrintArgumentIsResolved()
		{
			string output = ModuleProgramTests.Run(Import + @"x = 2.0
print ""d = "", $diff(x^3, x)
");
			Assert.Contains("d = 12", output);
		}

		[Fact]
		public void HessianOfAVectorValuedFunctionIsRefused()
		{
			string output = ModuleProgramTests.Run(Import + @"function H = h(x : vec, A : mat)
    H = $hessian(x*A, x)
end
print h([1.0, 2.0], eye(2))
");
			Assert.Contains("$hessian: scalar function expected!", output);
		}

		[Fact]
		public void DiffTowardsAnExpressionIsRefused()
		{
			string output = ModuleProgramTests.Run(Import + @"function y = f(x)
    y = $diff(x^2, 2*x)
end
print f(1.0)
");
			Assert.Contains("second argument must be a variable!", output);
		}

		[Fact]
		public void AdjointOfALinearUserFunctionIsItsTransposedMap()
		{
			string output = ModuleProgramTests.Run(Import + @"function y = f(x : vec)
    y = 3*x
end
function y = g(x : vec, A : mat)
    y = x*A
end
function [] = main()
    x = [1.0, 2.0]
    A = [[1.0, 2.0, 3.0], [4.0, 5.0, 6.0]]
    y = [1.0, 2.0, 3.0]
    print ""f = "", $adjoint(f(x), x), "" g = "", $adjoint(g(y, A), y)
end
");
			Assert.Contains("f = [3, 6] g = [14, 32]", output);
		}

		[Fact]
		public void DiffEvalOfAnExpressionGivesItsValueAndDerivative()
		{
			string output = ModuleProgramTests.Run(Import + @"x = 2.0
[v, d] = $diffeval(x^3 + sin(x), x)
print ""v = "", v, "" d = "", d
");
			Assert.Contains("v = 8.909296", output);
			Assert.Contains("d = 11.58385", output);
		}

		[Fact]
		public void DiffOfUserFunctionsWithForAndWhileLoops()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : scalar = p3(x : scalar)
    y = 0.0
    for k = 1..3
        y = y + k*x*x
    end
end
function y : scalar = p4(x : scalar)
    y = 0.0
    for k = 1..4
        y = y + k*x*x
    end
end
function y : scalar = w(x : scalar)
    y = 0.0
    k = 0
    while k < 3
        y = y + x*x
        k = k + 1
    end
end
function y : scalar = c(x : scalar)
    y = x
    for k = 1..3
        y = y * x
    end
end
function y : scalar = s(x : scalar, n : int)
    y = x
    for k = 0..2..n
        y = y * x
    end
end
function [] = main()
    x = 2.0
    print ""for 1..3: "", $diff(p3(x), x), "" for 1..4: "", $diff(p4(x), x), "" while: "", $diff(w(x), x)
    print ""carried: "", $diff(c(x), x), "" stepped: "", $diff(s(x, 6), x)
end
");
			Assert.Contains("for 1..3: 24 for 1..4: 40 while: 12", output);
			// y = x^4 and x^5 (0..2..6 runs 4 times): 4x^3 and 5x^4
			Assert.Contains("carried: 32 stepped: 80", output);
		}

		[Fact]
		public void WhileLoopWhoseDerivativeReadsItsCounterIsRefused()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : scalar = w(x : scalar)
    y = 0.0
    k = 0
    while k < 3
        y = y + k*x*x
        k = k + 1
    end
end
function y = dw(x : scalar)
    y = $diff(w(x), x)
end
print dw(2.0)
");
			Assert.Contains("the while loop changes `k`, which its derivative reads", output);
		}

		[Fact]
		public void RepeatLoopWhoseConditionReadsAnActiveVariableIsRefused()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : scalar = r(x : scalar)
    y = x
    repeat
        y = y * x
    until y > 5
end
function y = dr(x : scalar)
    y = $diff(r(x), x)
end
print dr(2.0)
");
			Assert.Contains("condition `(y>5)` has active variables", output);
		}

		/// <summary>
		/// Stepped loops (those of the loop unroller too) are recognised as for loops, so the
		/// auto-parallelizer runs them; it rounds up a partial last step.
		/// </summary>
		[Fact]
		public void SteppedLoopsRunEveryStep()
		{
			string output = ModuleProgramTests.Run(@"function y : scalar = up(x : scalar)
    y = 0.0
    for k = 1..2..5
        y = y + k*x
    end
end
function y : scalar = down(x : scalar)
    y = 0.0
    for k = 5..-2..1
        y = y + k*x
    end
end
print ""up = "", up(1.0), "" down = "", down(1.0)
");
			Assert.Contains("up = 9 down = 9", output);
		}

		[Fact]
		public void JacobianOfVectorValuedUserFunctionsAndFuncToMat()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : vec = f(x : vec)
    y = [x[0]*x[1], x[0] + 2*x[1]]
end
function y : vec = g(x : vec, A : mat)
    y = x*A
end
function [] = main()
    x = [2.0, 3.0]
    A = [[1.0, 2.0, 3.0], [4.0, 5.0, 6.0]]
    print ""J = "", $diff(f(x), x)
    print ""K = "", $diff(g(x, A), x)
    print ""M = "", $functomat(g(x, A), x)
end
");
			Assert.Contains("J = [[3, 2],", output);
			Assert.Contains(" [1, 2]]", output);
			Assert.Contains("K = [[1, 4],", output);
			Assert.Contains("M = [[1, 4],", output);
			Assert.Contains(" [3, 6]]", output);
		}

		[Fact]
		public void DiffRMulOfAnExpressionAndOfAUserFunction()
		{
			string output = ModuleProgramTests.Run(Import + @"function y : vec = f(x : vec)
    y = x .* x
end
function [] = main()
    x = [1.0, 2.0]
    y = [3.0, 4.0]
    print ""expression: "", $diffrmul(x .* x, x, y), "" function: "", $diffrmul(f(x), x, y)
end
");
			Assert.Contains("expression: [6, 16] function: [6, 16]", output);
		}

		[Fact]
		public void DiffMulOfAConstantIsZero()
		{
			string output = ModuleProgramTests.Run(Import + @"function [] = main()
    x = 2.0
    y = 3.0
    print ""const: "", $diffmul(5, x, y), "" mul: "", $diffmul(x*x, x, y)
end
");
			Assert.Contains("const: 0 mul: 12", output);
		}

		[Fact]
		public void DiffReusesACallsTemporaryOnlyWhileItsArgumentsAndTheTemporaryAreUnchanged()
		{
			// f: sin(a)*2 is read before and after a changes; g: t = sin(a) is changed before sin(a)*2 is read
			string output = ModuleProgramTests.Run(Import + @"function y : scalar = f(x : scalar, w : scalar)
    if w > 0
        a = w * 2.0
        p = sin(a) * 2
        a = a + 1.0
        q = sin(a) * 2
        y = x * p * q
    else
        y = x
    endif
end
function y : scalar = g(x : scalar, w : scalar)
    if w > 0
        a = w * 2.0
        t = sin(a)
        t = t + 1.0
        p = sin(a) * 2
        y = x * p * t
    else
        y = x
    endif
end
function [] = main()
    x = 2.0
    print ""f: "", $diff(f(x, 0.5), x), "" analytic = "", 4*sin(1)*sin(2)
    print ""g: "", $diff(g(x, 0.5), x), "" analytic = "", 2*sin(1)*(sin(1)+1)
end
");
			Assert.Contains("f: 3.06058960493717 analytic = 3.06058960493717", output);
			Assert.Contains("g: 3.09908880616294 analytic = 3.09908880616294", output);
		}
	}
}
