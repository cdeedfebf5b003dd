/*
 * Registers the automatic-differentiation meta functions and a table of symbolic derivative rules
 * with the compiler's expression optimizer, and implements the Hessian, IsLinear and IsAffine
 * handlers. The constructor first maps each DiffFunction value to its meta function name. It then
 * binds pattern handlers such as $diff, $diffmul and $adjoint to methods of this class, and adds
 * closed-form rewrite rules for elementary functions. Last, it fills a private optimizer with
 * distribution rules. Each handler reads the pattern variables bound in a MatchResult ("a", "x"
 * and the optional variadic "opt"), builds a replacement tree and passes it to Yield.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.CompMath.ControlFlow_v1;
using Quasar.Computations;
using static Quasar.Computations.CoreUtils;

namespace Quasar.CompMath
{
	public partial class AutoDiffProvider
	{
        #region Privates
        /// <summary>
        /// Separate optimizer that holds only the distribution, delta and transpose rewrites added
        /// at the end of the constructor, kept apart from the compiler's own rule set.
        /// </summary>
        private readonly ExpressionOptimizer opt;
        /// <summary>
        /// Reverse lookup from meta function name to DiffFunction, filled with every enum value in
        /// the constructor; if two values produced the same name, the later one would replace the
        /// earlier.
        /// </summary>
        private readonly Dictionary<string, DiffFunction> diffMetaFunctionLookup;
        /// <summary>
        /// Name of the delta function; the private optimizer uses it to merge nested subtractions
        /// inside its argument into one.
        /// </summary>
        internal const string DeltaFunction = "delta";
        private readonly Stack<string> adjointRecursiveCalls = new Stack<string>();
        /// <summary>
        /// Matches "_adjoint" with an optional digit suffix captured as group d, so "f_adjoint2"
        /// gives d = "2" and "f_adjoint" leaves d unmatched.
        /// </summary>
        private readonly Regex adjointNameRegex = new Regex(@"_adjoint(?<d>\d+)?", RegexOptions.Compiled);
        private readonly Stack<DiffProviderDelegate> diffProviderStack = new Stack<DiffProviderDelegate>();
        private readonly Stack<string> functionDerivRecursiveCalls = new Stack<string>();
        private bool enableLogging = true;
        #endregion

        /// <summary>
        /// Registration order matters only in that all rules go into compiler.ExpressionOptimizer,
        /// except those in the final block, which go into the private optimizer built here.
        /// </summary>
        internal AutoDiffProvider(Compiler.Compiler compiler)
        {
            ExpressionOptimizer optimizer = compiler.ExpressionOptimizer;

            // build meta function lookup
            diffMetaFunctionLookup = new Dictionary<string, DiffFunction>();
            // Enum.GetValues visits every declared DiffFunction, so each one gets an entry keyed
            // by its meta function name.
            foreach (DiffFunction diffFunction in Enum.GetValues(typeof(DiffFunction)))
                diffMetaFunctionLookup[GetMetaFunctionName(diffFunction)] = diffFunction;

            // In each registration, the first string is the pattern and the second lists its
            // variables; "...opt" collects any trailing arguments into opt, which is why these
            // patterns also carry IsVariadic.
            optimizer.Add("$diff(a,x,opt)", "a,x,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, Diff);
            optimizer.Add("$diffmul(a,x,y,opt)", "a,x,y,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, DiffMul);
            optimizer.Add("$diffrmul(a,x,y,opt)", "a,x,y,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, DiffRMul);
            optimizer.Add("$diffeval(a,x,opt)", "a,x,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, DiffEval);
            optimizer.Add("$diffmuleval(a,x,y,opt)", "a,x,y,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, DiffMulEval);
            optimizer.Add("$diffrmuleval(a,x,y,opt)", "a,x,y,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, DiffRMulEval);
            optimizer.Add("$hessian(a,x,opt)", "a,x,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, Hessian);
            optimizer.Add("$adjoint(a,x,opt)", "a,x,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, Adjoint);
            // Here the variadic part is x itself, so $unapply accepts one expression followed by
            // any number of arguments.
            optimizer.Add("$unapply(a,x)", "a,...x", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, Unapply);
            // $islinear and $isaffine are not variadic and match exactly two arguments.
            optimizer.Add("$islinear(a,x)", "a,x", ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, IsLinear);
            optimizer.Add("$isaffine(a,x)", "a,x", ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, IsAffine);
            optimizer.Add("$functomat(a,x,opt)", "a,x,...opt", ExpressionTreeNode.Flags.IsVariadic | ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction, FuncToMat);

            // The derivative rules below rewrite $diff(f(x),x) into a closed form; x must bind the
            // same subtree in both places for a rule to match.
            const ExpressionTreeNode.Flags rulesFlags = ExpressionTreeNode.Flags.TrueReduction | ExpressionTreeNode.Flags.TrueReduction;
            optimizer.Add("$diff(abs(x),x)", "x", rulesFlags, optimizer.ReplaceBy("sign(x)"));
            optimizer.Add("$diff(exp(x),x)", "x", rulesFlags, optimizer.ReplaceBy("exp(x)"));
            optimizer.Add("$diff(exp2(x),x)", "x", rulesFlags, optimizer.ReplaceBy("exp2(x) .* log(2)"));
            optimizer.Add("$diff(log(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./x"));
            optimizer.Add("$diff(log2(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./(x*log(2))"));
            optimizer.Add("$diff(log10(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./(x*log(10))"));
            optimizer.Add("$diff(sin(x),x)", "x", rulesFlags, optimizer.ReplaceBy("cos(x)"));
            optimizer.Add("$diff(cos(x),x)", "x", rulesFlags, optimizer.ReplaceBy("-sin(x)"));
            optimizer.Add("$diff(tan(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1 + tan(x).^2"));
            optimizer.Add("$diff(sinh(x),x)", "x", rulesFlags, optimizer.ReplaceBy("cosh(x)"));
            optimizer.Add("$diff(cosh(x),x)", "x", rulesFlags, optimizer.ReplaceBy("sinh(x)"));
            optimizer.Add("$diff(tanh(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1-tanh(x).^2"));
            optimizer.Add("$diff(asin(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./sqrt(1-x.^2)"));
            optimizer.Add("$diff(acos(x),x)", "x", rulesFlags, optimizer.ReplaceBy("-1./sqrt(1-x.^2)"));
            optimizer.Add("$diff(atan(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./(1+x.^2)"));
            optimizer.Add("$diff(asinh(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./sqrt(1+x.^2)"));
            optimizer.Add("$diff(acosh(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./sqrt(x.^2-1)"));
            optimizer.Add("$diff(atanh(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1./(1-x.^2)"));
            // At x = 4, for example, this gives 0.5 * (1/2) = 0.25.
            optimizer.Add("$diff(sqrt(x),x)", "x", rulesFlags | ExpressionTreeNode.Flags.TrueReduction, optimizer.ReplaceBy("0.5.*rsqrt(x)"));
            // At x = 4 this gives -0.5 * 4^(-1.5) = -0.5/8 = -0.0625.
            optimizer.Add("$diff(rsqrt(x),x)", "x", rulesFlags, optimizer.ReplaceBy("-0.5*x^(-1.5)"));
            optimizer.Add("$diff(erf(x),x)", "x", rulesFlags, optimizer.ReplaceBy("2*exp(-x.^2).*rsqrt(pi)"));
            optimizer.Add("$diff(erfc(x),x)", "x", rulesFlags, optimizer.ReplaceBy("-2*exp(-x.^2).*rsqrt(pi)"));
            // These rules differentiate with respect to the exponent x with the base a held fixed,
            // and the pow form yields the same result as the .^ form.
            optimizer.Add("$diff(a.^x,x)", "a,x", rulesFlags, optimizer.ReplaceBy("log(a).*a.^x"));
            optimizer.Add("$diff(pow(a,x),x)", "a,x", rulesFlags, optimizer.ReplaceBy("log(a).*a.^x"));
            // The n:int constraint limits this rule to integer exponents; for n = 3 it yields
            // 3*x^2.
            optimizer.Add("$diff(x^n,x)", "x,n:int", rulesFlags, optimizer.ReplaceBy("n*x^(n-1)"));
            // At a tie (x == y), x>y is false, so the derivative is 0 with respect to x and 1 with
            // respect to y; the min rules break ties the same way.
            optimizer.Add("$diff(max(x,y),x)", "x,y", rulesFlags, optimizer.ReplaceBy("x>y?1.0:0.0"));
            optimizer.Add("$diff(max(x,y),y)", "x,y", rulesFlags, optimizer.ReplaceBy("x>y?0.0:1.0"));
            optimizer.Add("$diff(min(x,y),x)", "x,y", rulesFlags, optimizer.ReplaceBy("x<y?1.0:0.0"));
            optimizer.Add("$diff(min(x,y),y)", "x,y", rulesFlags, optimizer.ReplaceBy("x<y?0.0:1.0"));
            // These complex-scalar rules give the Wirtinger derivative d/dz with conj(z) treated
            // as independent: real(z) = (z+conj z)/2 gives 0.5, imag(z) = (z-conj z)/(2i) gives
            // -0.5j, and conj(z) gives 0.
            optimizer.Add("$diff(real(x),x)", "x:cscalar", rulesFlags, optimizer.ReplaceBy("0.5"));
            optimizer.Add("$diff(imag(x),x)", "x:cscalar", rulesFlags, optimizer.ReplaceBy("-0.5j"));
            optimizer.Add("$diff(conj(x),x)", "x:cscalar", rulesFlags, optimizer.ReplaceBy("0"));
            // |z| = sqrt(z*conj z), so its Wirtinger derivative is conj(z)/(2|z|); the cscalar
            // constraint keeps this rule apart from the untyped abs rule above.
            optimizer.Add("$diff(abs(x),x)", "x:cscalar", rulesFlags, optimizer.ReplaceBy("0.5*conj(x)/abs(x)"));
            // size, numel and ndims depend only on shape, so both their derivative and their
            // directional derivative are 0.
            optimizer.Add("$diff(size(x,y),z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diffmul(size(x,y),z,w)", "x,y,z,w", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diff(numel(x),y)", "x,y", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diffmul(numel(x),y,z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diff(ndims(x),y)", "x,y", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diffmul(ndims(x),y,z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));
            // $diff gives the elementwise gradient, while $diffmul(f(x),x,z) gives the derivative
            // applied to a direction z; for sum, that directional form reduces to sum(z).
            optimizer.Add("$diff(sum(x),x)", "x", rulesFlags, optimizer.ReplaceBy("ones(size(x))"));
            optimizer.Add("$diffmul(sum(x),x,z)", "x,z", rulesFlags, optimizer.ReplaceBy("sum(z)"));
            // mean(x) = sum(x)/numel(x), so each element's partial derivative is 1/numel(x); for a
            // 4-element x that is 0.25.
            optimizer.Add("$diff(mean(x),x)", "x", rulesFlags, optimizer.ReplaceBy("ones(size(x))/numel(x)"));
            optimizer.Add("$diffmul(mean(x),x,z)", "x,z", rulesFlags, optimizer.ReplaceBy("mean(z)"));
            // The dimension argument d is carried unchanged into the direction, so the reduction
            // runs along the same axis.
            optimizer.Add("$diffmul(sum(x,d),x,d,z)", "x,d,z", rulesFlags, optimizer.ReplaceBy("sum(z,d)"));
            optimizer.Add("$diffmul(mean(x,d),x,d,z)", "x,d,z", rulesFlags, optimizer.ReplaceBy("mean(z,d)"));
            // The x:scalar constraint limits the constant 1 to scalars, and the directional form
            // copies the direction instead.
            optimizer.Add("$diff(copy(x),x)", "x:scalar", rulesFlags, optimizer.ReplaceBy("1"));
            optimizer.Add("$diffmul(copy(x),x,dx)", "x,dx", rulesFlags, optimizer.ReplaceBy("copy(dx)"));
            // shuffledims is linear, so its directional derivative applies the same permutation d
            // to dx.
            optimizer.Add("$diffmul(shuffledims(x,d),x,dx)", "d,x,dx", rulesFlags, optimizer.ReplaceBy("shuffledims(dx,d)"));
            optimizer.Add("$diff(transpose(x),x)", "x", rulesFlags, optimizer.ReplaceBy("1"));
            // Closed-form $adjoint rewrites for a few operators, each stated directly in terms of
            // x.
            optimizer.Add("$adjoint(transpose(x),x)", "x", rulesFlags, optimizer.ReplaceBy("x"));
            optimizer.Add("$adjoint(copy(x),x)", "x", rulesFlags, optimizer.ReplaceBy("x"));
            optimizer.Add("$adjoint(sum(x),x)", "x", rulesFlags, optimizer.ReplaceBy("sum(x)*ones(size(x))"));
            // Array constructors do not depend on the differentiation variable, so their
            // directional derivatives are 0.
            optimizer.Add("$diffmul(zeros(x),y,z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diffmul(ones(x),y,z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diff(ones(x),y)", "x,y", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diffmul(czeros(x),y,z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));
            optimizer.Add("$diffmul(cones(x),y,z)", "x,y,z", rulesFlags, optimizer.ReplaceBy("0"));

            // this optimizer is used to reduce diff computations
            this.opt = new ExpressionOptimizer();
          
            // The private optimizer distributes products over sums and differences, which splits a
            // product into separate terms; it also rewrites delta((x-a)-b) as delta(x-(a+b)) and
            // transpose(a*b) as transpose(b)*transpose(a).
            const ExpressionTreeNode.Flags extraFlags = ExpressionTreeNode.Flags.TrueReduction;
            ReductionDefinition rd = opt.Add("a*(b+c)", "a,b,c", extraFlags, opt.ReplaceBy("a*b+a*c"));
            rd = opt.Add("a*(b-c)", "a,b,c", extraFlags, opt.ReplaceBy("a*b-a*c"));
            rd = opt.Add("(b+c)*a", "a,b,c", extraFlags, opt.ReplaceBy("b*a+c*a"));
            rd = opt.Add("(b-c)*a", "a,b,c", extraFlags, opt.ReplaceBy("b*a-c*a"));
            rd = opt.Add("a.*(b+c)", "a,b,c", extraFlags, opt.ReplaceBy("a.*b+a.*c"));
            rd = opt.Add("a.*(b-c)", "a,b,c", extraFlags, opt.ReplaceBy("a.*b-a.*c"));
            rd = opt.Add(string.Format("{0}((x-a)-b)", DeltaFunction), "x,a,b", extraFlags, opt.ReplaceBy(string.Format("{0}(x-(a+b))", DeltaFunction)));
            rd = opt.Add("transpose(a*b)", "a,b", extraFlags, opt.ReplaceBy("transpose(b)*transpose(a)"));
        }

        #region Hessian
        /// <summary>
        /// Pattern handler for $hessian: when no options are given, "opt" is absent, so
        /// GetValueOrDefault passes null to DiffOptions.Parse.
        /// </summary>
        private bool Hessian(MatchResult matchResult)
        {
            ExpressionTreeNode result = Hessian(
                                    a: matchResult.assignments["a"],
                                    x: matchResult.assignments["x"],
                                    tvs: matchResult.TVS,
                                    infoCallback: matchResult.infoCallback,
                                    contextProvider: matchResult.contextProvider,
                                    diffOptions: DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null)));
            return Yield(matchResult, result);
        }
        
        /// <summary>
        /// The Hessian is computed as the derivative of the gradient, with both passes using the
        /// same x and options.
        /// </summary>
        private ExpressionTreeNode Hessian(ExpressionTreeNode a, ExpressionTreeNode x, TruthValueSystem tvs, ReductionInfoCallback infoCallback, 
            IContextProvider contextProvider, DiffOptions diffOptions)
        {
            // The check rejects a non-scalar function before any differentiation takes place.
            if (!Utils_II.IsScalar(a.TypeInfo))
                throw new AutoDiffException("$hessian: scalar function expected!");
            ExpressionTreeNode grad = Diff(DiffFunction.Diff, a, x, tvs, infoCallback, contextProvider, diffOptions);
            // If the gradient cannot be formed, null is returned and the second pass is skipped.
            if (grad == null)
                return null;
            ExpressionTreeNode hessian = Diff(DiffFunction.Diff, grad, x, tvs, infoCallback, contextProvider, diffOptions);
            return hessian;
        }
        #endregion

        #region IsLinear, IsAffine
        /// <summary>
        /// IsLinear returns a three-way Validity: Valid becomes the constant true, Satisfiable
        /// (undetermined) yields null, and any other value becomes false.
        /// </summary>
        private bool IsLinear(MatchResult matchResult)
        {   
            Validity isLinear = IsLinear(a: matchResult.assignments["a"], x: matchResult.assignments["x"], infoCallback: matchResult.infoCallback,
                                         contextProvider: matchResult.contextProvider, affine: false);
            if (isLinear == Validity.Satisfiable)
                return Yield(matchResult, null);
            return Yield(matchResult, ExpressionTreeNodeUtils.MakeConstant(isLinear == Validity.Valid));
        }
        /// <summary>
        /// Same mapping as IsLinear, but the call passes affine: true, so the test allows a
        /// constant offset.
        /// </summary>
        private bool IsAffine(MatchResult matchResult)
        {
            Validity isAffine = IsLinear(a: matchResult.assignments["a"], x: matchResult.assignments["x"], infoCallback: matchResult.infoCallback,
                                         contextProvider: matchResult.contextProvider, affine: true);
            if (isAffine == Validity.Satisfiable)
                return Yield(matchResult, null);
            return Yield(matchResult, ExpressionTreeNodeUtils.MakeConstant(isAffine == Validity.Valid));
        }
        #endregion
    }
}
