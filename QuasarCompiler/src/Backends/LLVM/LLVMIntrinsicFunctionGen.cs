using System;
using System.Collections.Generic;
using System.Linq;
using ValueRef = LLVM.Generated.Core.ValueRef;
using TypeRef = LLVM.Generated.Core.TypeRef;
using ModuleRef = LLVM.Generated.Core.ModuleRef;
using BuilderRef = LLVM.Generated.Core.BuilderRef;
using IntPredicate = LLVM.Generated.Core.IntPredicate;
using RealPredicate = LLVM.Generated.Core.RealPredicate;

namespace Quasar.Compiler.Backends.LLVM
{
    public class LLVMIntrinsicFunctionGen
    {
        private const string fsin = "llvm.sin.f32";
        private const string dsin = "llvm.sin.f64";

        private const string fcos = "llvm.cos.f32";
        private const string dcos = "llvm.cos.f64";
        
        private const string fsqrt_ = "llvm.sqrt.f32";
        private const string dsqrt = "llvm.sqrt.f64";
        
        private const string ffloor = "llvm.floor.f32";
        private const string dfloor = "llvm.floor.f64";
        
        private const string fceil = "llvm.ceil.f32";
        private const string dceil = "llvm.ceil.f64";

        private const string frint = "llvm.rint.f32";
        private const string drint = "llvm.rint.f64";
        
        private const string fround = "llvm.round.f32";
        private const string dround = "llvm.round.f64";
        
        private const string fexp = "llvm.exp.f32";
        private const string dexp = "llvm.exp.f64";
        
        private const string fexp2 = "llvm.exp2.f32";
        private const string dexp2 = "llvm.exp2.f64";
        
        private const string flog = "llvm.log.f32";
        private const string dlog = "llvm.log.f64";

        private const string flog2 = "llvm.log2.f32";
        private const string dlog2 = "llvm.log2.f64";

        private const string flog10 = "llvm.log10.f32";
        private const string dlog10 = "llvm.log10.f64";

        private const string fpow_ = "llvm.pow.f32";
        private const string dpow = "llvm.pow.f64";

        private const string fpowi = "llvm.powi.f32";
        private const string dpowi = "llvm.powi.f64";

        private const string fabsf = "fabsf";
        private const string fabsd = "fabsd";

        private const string erff = "erff";
        private const string erfd = "erfd";

        private const string erfinvf = "erfinvf";
        private const string erfinvd = "erfinvd";

        private const string erfcf = "erfcf";
        private const string erfcd = "erfcd";

        private const string erfcinvf = "erfcinvf";
        private const string erfcinvd = "erfcinvd";

        private const string lgammaf = "lgammaf";
        private const string lgammad = "lgammad";

        private const string tgammaf = "tgammaf";
        private const string tgammad = "tgammad";

        private const string atomicadd = "atomicadd";
        private const string fatomicadd = "fatomicadd";
        private const string datomicadd = "datomicadd";

        private const string atomicmul = "atomicmul";
        private const string fatomicmul = "fatomicmul";
        private const string datomicmul = "datomicmul";

        private const string atomicdiv = "atomicdiv";
        private const string fatomicdiv = "fatomicdiv";
        private const string datomicdiv = "datomicdiv";

        private const string atomicpow = "atomicpow";
        private const string fatomicpow = "fatomicpow";
        private const string datomicpow = "datomicpow";

        private const string fatomicmin = "fatomicmin";
        private const string datomicmin = "datomicmin";

        private const string fatomicmax = "fatomicmax";
        private const string datomicmax = "datomicmax";

        private const string atomicmin = "atomicmin";
        private const string atomicmax = "atomicmax";

        private const string atomicand = "atomicand";
        private const string atomicor = "atomicor";
        private const string atomicxor = "atomicxor";

        private const string atomicset = "atomicset";

        /// <summary>
        /// Keyed by name only, so the first declaration of a name fixes its signature for every
        /// later call on this instance.
        /// </summary>
        protected Dictionary<string, ValueRef> functionTable = new Dictionary<string, ValueRef>();
        public LLVMIntrinsicFunctionGen() { }

        public ModuleRef module { get; set; }
        public ILLCodeGenerator gen { get; set; }
        public bool singleScalar { get; set; }

        protected void intrinsScalar(string name, int nArgs = 1)
        {
            TypeRef[] argTypes = new TypeRef[nArgs];
            for (int i = 0; i < nArgs; ++i)
                argTypes[i] = gen.scalar_TYPE;
            intrins(name, gen.scalar_TYPE, argTypes);
        }

        protected void intrinsInt(string name, int nArgs = 1)
        {
            TypeRef[] argTypes = new TypeRef[nArgs];
            for (int i = 0; i < nArgs; ++i)
                argTypes[i] = gen.int_TYPE;
            intrins(name, gen.int_TYPE, argTypes);
        }

        /// <summary>
        /// Declares the external function on first use and caches it, then emits a call that takes
        /// argTypes.Length operands from the stack. A later call with the same name but other types
        /// reuses the first declaration.
        /// </summary>
        protected void intrins(string name, TypeRef retType, params TypeRef[] argTypes)
        {
            ValueRef f;
            if (!functionTable.TryGetValue(name, out f))
            {
                f = gen.declareExtFunction(name, gen.functionType(null, retType, argTypes));
                functionTable[name] = f;
            }
            gen.call(f, argTypes.Length);
        }

        /// <summary>
        /// Pops the last value from the stack and pushes <c>false</c>.
        /// </summary>
        public void zero()
        {
            gen.Pop();
            gen.constInt(0);
        }

        /// <summary>
        /// Pops the last value from the stack and pushes <c>0f</c>.
        /// </summary>
        public void fzero()
        {
            gen.Pop();
            gen.constScalar(0);
        }

        /// <summary>
        /// Leaves the stack unchanged.
        /// </summary>
        public void identity()
        {
        }

        /// <summary>
        /// Calculates the absolute value of the last number on the stack.
        /// </summary>
        public virtual void abs()
        {
            var tmp = gen.Pop();
            gen.push(tmp);
            gen.constInt(0);
            gen.compareInt(IntPredicate.IntSLT);
            gen.push(tmp);
            gen.opInt(OperatorTypes.OP_NEGATE);
            {
                gen.push(tmp);
            }
            gen.condIf();
        }

        /// <summary>
        /// Calculates the absolute value of the last number on the stack.
        /// </summary>
        public virtual void fabs()
        {
            intrinsScalar(singleScalar ? fabsf : fabsd);
        }

        /// <summary>
        /// Calculates the absolute value of the last complex number on the stack.
        /// </summary>
        public virtual void cabs()
        {
            // sqrt(re*re + im*im). For example 3+4i gives 5.
            ValueRef c = gen.Pop();
            gen.push(c);
            creal();
            gen.dup();
            gen.mulScalar();
            gen.push(c);
            cimag();
            gen.dup();
            gen.mulScalar();
            gen.addScalar();
            fsqrt();
        }

        /// <summary>
        /// Calculates the angle (in radians) of the last complex number on the stack.
        /// </summary>
        public void cangle()
        {
            // atan2(imag, real), so the imaginary part is pushed first. For example -1 gives pi.
            var c = gen.Pop();
            gen.push(c);
            cimag();
            gen.push(c);
            creal();
            atan2();
        }

        /// <summary>
        /// Calculates the sine of the last number on the stack.
        /// </summary>
        public virtual void sin()
        {
            if (singleScalar)
                intrinsScalar(fsin);
            else
                intrinsScalar(dsin);
        }

        /// <summary>
        /// Calculates the cosine of the last number on the stack.
        /// </summary>
        public virtual void cos()
        {
            if (singleScalar)
                intrinsScalar(fcos);
            else
                intrinsScalar(dcos);
        }

        /// <summary>
        /// Calculates the complex sine of the last number on the stack.
        /// </summary>
        public virtual void csin()
        {
            // sin x cosh y + i cos x sinh y for z = x + iy.
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            sin();
            gen.push(tmp);
            cimag();
            cosh();
            gen.mulScalar();
            gen.push(tmp);
            creal();
            cos();
            gen.push(tmp);
            cimag();
            sinh();
            complex();
        }

        /// <summary>
        /// Calculates the complex cosine of the last number on the stack.
        /// </summary>
        public virtual void ccos()
        {
            // cos x cosh y - i sin x sinh y. The negation applies only to the imaginary part.
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            cos();
            gen.push(tmp);
            cimag();
            cosh();
            gen.mulScalar();
            gen.push(tmp);
            creal();
            sin();
            gen.push(tmp);
            cimag();
            sinh();
            gen.mulScalar();
            gen.opScalar(OperatorTypes.OP_NEGATE);
            complex();
        }

        /// <summary>
        /// Signed compare on two integers, with the first pushed value as v1. The result is v1 when
        /// v1 &lt; v2, otherwise v2.
        /// </summary>
        public virtual void min()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.compareInt(IntPredicate.IntSLT);
            {
                gen.push(v1);
            }
            {
                gen.push(v2);
            }
            gen.condIf();
        }

        public virtual void max()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.compareInt(IntPredicate.IntSGT);
            {
                gen.push(v1);
            }
            {
                gen.push(v2);
            }
            gen.condIf();
        }

        /// <summary>
        /// RealULT is also true when either value is NaN, so in that case the result is v1.
        /// </summary>
        public virtual void fmin()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.compareScalar(RealPredicate.RealULT);
            {
                gen.push(v1);
            }
            {
                gen.push(v2);
            }
            gen.condIf();
        }

        /// <summary>
        /// RealUGT is also true when either value is NaN, so in that case the result is v1.
        /// </summary>
        public virtual void fmax()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.compareScalar(RealPredicate.RealUGT);
            {
                gen.push(v1);
            }
            {
                gen.push(v2);
            }
            gen.condIf();
        }

        /// <summary>
        /// The signed remainder takes the sign of the dividend, so negative results are shifted by
        /// the period. For example -3 with period 5 gives a remainder of -3, and the result is 2.
        /// </summary>
        public virtual void periodize()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.opInt(OperatorTypes.OP_REMAINDER);
            var tmp = gen.Pop();
            gen.push(tmp);
            gen.constInt(0);
            gen.compareInt(IntPredicate.IntSLT);
            {
                gen.push(tmp);
                gen.push(v2);
                gen.addInt();
            }
            {
                gen.push(tmp);
            }
            gen.condIf();
        }

        /// <summary>
        /// Reflects the index at the borders with period 2*v2. For example v1 = -7 and v2 = 5: abs
        /// gives 7, and 7 rem 10 = 7. Since 7 &gt;= 5 the result is 10 - (1 + 7) = 2.
        /// </summary>
        public virtual void mirror_ext()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            abs();
            gen.push(v2);
            gen.constInt(2);
            gen.mulInt();
            // Keeps 2*v2 for the reflected branch while it stays on the stack as the divisor.
            ValueRef val2 = gen.tag();
            gen.opInt(OperatorTypes.OP_REMAINDER);
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.compareInt(IntPredicate.IntSLT);
            {
                gen.push(v1);
            }
            {
                gen.push(val2);
                gen.constInt(1);
                gen.push(v1);
                gen.opInt(OperatorTypes.OP_ADD);
                gen.opInt(OperatorTypes.OP_SUB);
            }
            gen.condIf();
        }

        /// <summary>
        /// Stack holds x below the upper bound. x is first limited to the upper bound, then raised
        /// to 0, so the result lies in [0, upper].
        /// </summary>
        public virtual void clamp()
        {
            min();
            gen.constInt(0);
            max();
        }

        /// <summary>
        /// The floating remainder can be negative, so the period is added back. For example -0.5
        /// with period 2 gives 1.5.
        /// </summary>
        public virtual void fperiodize()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.opScalar(OperatorTypes.OP_REMAINDER);
            var tmp = gen.Pop();
            gen.push(tmp);
            gen.constScalar(0);
            gen.compareScalar(RealPredicate.RealULT);
            {
                gen.push(tmp);
                gen.push(v2);
                gen.addScalar();
            }
            {
                gen.push(tmp);
            }
            gen.condIf();
        }

        /// <summary>
        /// Floating form of mirror_ext with period 2*v2. For example 7 with v2 = 5 gives 10 - 8 =
        /// 2.
        /// </summary>
        public virtual void fmirror_ext()
        {
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v1);
            fabs();
            gen.push(v2);
            gen.constScalar(2);
            gen.mulScalar();
            ValueRef val2 = gen.tag();
            gen.opScalar(OperatorTypes.OP_REMAINDER);
            v1 = gen.Pop();
            gen.push(v1);
            gen.push(v2);
            gen.compareScalar(RealPredicate.RealULT);
            {
                gen.push(v1);
            }
            {
                gen.push(val2);
                gen.constScalar(1);
                gen.push(v1);
                gen.opScalar(OperatorTypes.OP_ADD);
                gen.opScalar(OperatorTypes.OP_SUB);
            }
            gen.condIf();
        }

        /// <summary>
        /// Same as clamp for scalars: the result lies in [0, upper].
        /// </summary>
        public virtual void fclamp()
        {
            fmin();
            gen.constScalar(0);
            fmax();
        }

        /// <summary>
        /// Pushes the upper bound 1, so the value is limited to [0, 1].
        /// </summary>
        public virtual void fsaturate()
        {
            gen.constScalar(1);
            fclamp();
        }

        /// <summary>
        /// Saturates the real and imaginary components of the last complex number on the stack.
        /// </summary>
        public void csaturate()
        {
            // tag() leaves the complex value on the stack for creal and keeps a handle for the
            // imaginary part.
            ValueRef val = gen.tag();
            creal();
            fsaturate();
            gen.push(val);
            cimag();
            fsaturate();
            complex();
        }

        /// <summary>
        /// Calculates the arc-sine of the last number on the stack.
        /// </summary>
        public virtual void asin()
        {
            intrinsScalar(singleScalar ? "asinf" : "asind");
        }

        /// <summary>
        /// Calculates the complex arc-sine of the last number on the stack.
        /// </summary>
        public virtual void casin()
        {
            // Builds -i * log(i*z + sqrt(1 - z*z)). The factor -i is pushed first and multiplied
            // last.
            var tmp = gen.Pop();
            complex(0, -1);
            complex(0, 1);
            gen.push(tmp);
            gen.mulComplex();
            complex(1, 0);
            gen.push(tmp);
            gen.push(tmp);
            gen.mulComplex();
            gen.opComplex(OperatorTypes.OP_SUB);
            csqrt();
            gen.addComplex();
            clog();
            gen.mulComplex();
        }

        /// <summary>
        /// Calculates the arccosine of the last number on the stack.
        /// </summary>
        public virtual void acos()
        {
            intrinsScalar(singleScalar ? "acosf" : "acosd");
        }

        /// <summary>
        /// Calculates the complex arccosine of the last number on the stack.
        /// </summary>
        public virtual void cacos()
        {
            // pi/2 - asin(z). The constant is pushed first so the subtraction takes asin from it.
            var tmp = gen.Pop();
            complex(System.Math.PI / 2, 0);
            gen.push(tmp);
            casin();
            gen.opComplex(OperatorTypes.OP_SUB);
        }

        /// <summary>
        /// Calculates the arctangent of the last number on the stack.
        /// </summary>
        public virtual void atan()
        {
            intrinsScalar(singleScalar ? "atanf" : "atand");
        }

        /// <summary>
        /// Calculates the complex arctangent of the last number on the stack.
        /// </summary>
        public virtual void catan()
        {
            // z is multiplied by i first and used as w below, giving 0.5 * (i*log(1 - w) - log(1 +
            // w)).
            complex(0, 1);
            gen.mulComplex();
            var tmp = gen.Pop();
            complex(0, 1);
            complex(1, 0);
            gen.push(tmp);
            gen.opComplex(OperatorTypes.OP_SUB);
            clog();
            gen.mulComplex();
            complex(1, 0);
            gen.push(tmp);
            gen.addComplex();
            clog();
            gen.opComplex(OperatorTypes.OP_SUB);
            gen.constScalar(0.5f);
            gen.opComplexReal(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Calculates the arctangent of the last number on the stack.
        /// </summary>
        public virtual void atan2()
        {
            // Pops y (v1) below x (v2), so atan2(y, x) expects y pushed first. When x == 0 the
            // result is +pi/2 for y >= 0 and -pi/2 otherwise. For x > 0 it is atan(y/x). For x <
            // 0, pi is added when y >= 0 and subtracted otherwise. For example y = 1, x = -1 gives
            // atan(-1) = -pi/4, plus pi, which is 3pi/4.
            ValueRef v1, v2;
            v2 = gen.Pop();
            v1 = gen.Pop();
            gen.push(v2);
            gen.constScalar(0);
            // The unordered predicates also yield true when an operand is NaN, which sends NaN
            // input down the x == 0 branch.
            gen.compareScalar(RealPredicate.RealUEQ);
            gen.push(v1);
            gen.constScalar(0);
            gen.compareScalar(RealPredicate.RealUGE);
            gen.constScalar(Math.PI / 2);
            gen.constScalar(-Math.PI / 2);
            gen.condIf();
            gen.push(v1);
            gen.push(v2);
            gen.opScalar(OperatorTypes.OP_DIVIDE);
            atan();
            var tmp = gen.Pop();
            gen.push(v2);
            gen.constScalar(0);
            gen.compareScalar(RealPredicate.RealUGT);
            gen.push(tmp);
            gen.push(v1);
            gen.constScalar(0);
            gen.compareScalar(RealPredicate.RealUGE);
            gen.push(tmp);
            gen.constScalar(Math.PI);
            gen.addScalar();
            gen.push(tmp);
            gen.constScalar(Math.PI);
            gen.opScalar(OperatorTypes.OP_SUB);
            // The three condIf calls close the nested selections from the innermost outward. Their
            // order must match the order in which the conditions were pushed.
            gen.condIf();
            gen.condIf();
            gen.condIf();
        }

        /// <summary>
        /// Rounds the last number on the stack to it's mathematically lower integer whole value.
        /// </summary>
        public virtual void floor()
        {
            intrinsScalar(singleScalar ? ffloor : dfloor);
        }

        /// <summary>
        /// Rounds the last number on the stack to it's mathematically higher integer whole value.
        /// </summary>
        public virtual void ceil()
        {
            intrinsScalar(singleScalar ? fceil : dceil);
        }

        /// <summary>
        /// Rounds the last number on the stack to it's closest integer whole value.
        /// </summary>
        public virtual void round()
        {
            intrinsScalar(singleScalar ? fround : dround);
        }

        /// <summary>
        /// Returns the fractional part of the last number on the stack.
        /// </summary>
        public virtual void frac()
        {
            // x - floor(x) always lies in [0, 1), even for negatives: -1.25 gives 0.75.
            gen.dup();
            floor();
            gen.opScalar(OperatorTypes.OP_SUB);
        }

        /// <summary>
        /// "Rounds" the last complex number on the stack to it's mathematical floor.
        /// </summary>
        public virtual void cfloor()
        {
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            floor();
            gen.push(tmp);
            cimag();
            floor();
            complex();
        }

        /// <summary>
        /// "Rounds" the last complex number on the stack to it's mathematical ceil.
        /// </summary>
        public virtual void cceil()
        {
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            ceil();
            gen.push(tmp);
            cimag();
            ceil();
            complex();
        }

        /// <summary>
        /// "Rounds" the last complex number on the stack to it's closest whole value.
        /// </summary>
        public virtual void cround()
        {
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            round();
            gen.push(tmp);
            cimag();
            round();
            complex();
        }

        /// <summary>
        /// calculates the fractional paths of the real and imaginary components of the last
        /// complex number on the stack.
        /// </summary>
        public virtual void cfrac()
        {
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            frac();
            gen.push(tmp);
            cimag();
            frac();
            complex();
        }

        /// <summary>
        /// First pops the X component of the complex number, then pops the angle.
        /// </summary>
        public virtual void polar()
        {
            // The magnitude is popped first and the angle below it, so the angle must be pushed
            // first. The result is x*cos a + i*x*sin a.
            var x = gen.Pop();
            var a = gen.Pop();
            gen.push(x);
            gen.push(a);
            cos();
            gen.mulScalar();
            gen.push(x);
            gen.push(a);
            sin();
            gen.mulScalar();
            complex();
        }

        public virtual void exp()
        {
            intrinsScalar(singleScalar ? fexp : dexp);
        }

        /// <summary>
        /// Calculates e (Euler's number) to the power of the last number on the stack.
        /// </summary>
        public virtual void cexp()
        {
            // The angle im(z) is pushed before the magnitude exp(re(z)), as polar() requires. For
            // example i*pi gives -1.
            var tmp = gen.Pop();
            gen.push(tmp);
            cimag();
            gen.push(tmp);
            creal();
            exp();
            polar();
        }

        public virtual void exp2()
        {
            intrinsScalar(singleScalar ? fexp2 : dexp2);
        }

        /// <summary>
        /// Calculates 2 to the power of the last complex number on the stack.
        /// </summary>
        public virtual void cexp2()
        {
            // Same layout as cexp with magnitude 2^re(z). Note that the angle is im(z) itself, not
            // scaled by ln 2.
            var tmp = gen.Pop();
            gen.push(tmp);
            cimag();
            gen.push(tmp);
            creal();
            exp2();
            polar();
        }

        /// <summary>
        /// Calculates the error function of the last number on the stack.
        /// </summary>
        public virtual void erf()
        {
            intrinsScalar(singleScalar ? erff : erfd);
        }

        /// <summary>
        /// Calculates the complementary error function of the last number on the stack.
        /// </summary>
        public virtual void erfc()
        {
            intrinsScalar(singleScalar ? erfcf : erfcd);
        }

        /// <summary>
        /// Calculates the inverse error function of the last number on the stack.
        /// </summary>
        public virtual void erfinv()
        {
            intrinsScalar(singleScalar ? erfinvf : erfinvd);
        }

        /// <summary>
        /// Calculates the inverse complementary error function of the last number on the stack.
        /// </summary>
        public virtual void erfcinv()
        {
            intrinsScalar(singleScalar ? erfcinvf : erfcinvd);
        }

        /// <summary>
        /// Calculates the log-gamma function of the last number on the stack.
        /// </summary>
        public virtual void lgamma()
        {
            intrinsScalar(singleScalar ? lgammaf : lgammad);
        }

        /// <summary>
        /// Calculates the gamma function of the last number on the stack.
        /// </summary>
        public virtual void tgamma()
        {
            intrinsScalar(singleScalar ? tgammaf : tgammad);
        }

        /// <summary>
        /// Calculates the natural logarithm of the last number on the stack.
        /// </summary>
        public virtual void log()
        {
            intrinsScalar(singleScalar ? flog : dlog);
        }

        /// <summary>
        /// Calculates the logarithm of the last number on the stack with base 2.
        /// </summary>
        public virtual void log2()
        {
            intrinsScalar(singleScalar ? flog2 : dlog2);
        }

        /// <summary>
        /// Calculates the logarithm of the last number on the stack with base 10.
        /// </summary>
        public virtual void log10()
        {
            intrinsScalar(singleScalar ? flog10 : dlog10);
        }

        /// <summary>
        /// Replaces the complex value on top with re*re + im*im, with no square root taken. For
        /// example 3+4i gives 25.
        /// </summary>
        void csqnorm()
        {
            ValueRef re = gen.tag();
            creal();
            gen.dup();
            gen.mulScalar();
            gen.push(re);
            cimag();
            gen.dup();
            gen.mulScalar();
            gen.addScalar();
        }

        /// <summary>
        /// Calculates the natural logarithm of the last complex number on the stack.
        /// </summary>
        public virtual void clog()
        {
            // Uses 0.5*log(re*re + im*im), which equals log|z| without a square root. For example
            // 3+4i gives 0.5*ln 25 = ln 5.
            var tmp = gen.tag();
            csqnorm();
            log();
            gen.constScalar(0.5f);
            gen.mulScalar();
            gen.push(tmp);
            cimag();
            gen.push(tmp);
            creal();
            atan2();
            complex();
        }

        /// <summary>
        /// Calculates the complex logarithm of the last complex number, with base 2, on the stack.
        /// </summary>
        public virtual void clog2()
        {
            // 1/ln 2 is about 1.4427. The real part is 0.5*conv*ln(|z|^2) = log2|z|, so 4 gives
            // 0.5*1.4427*ln 16 = 2.
            double conv = 1.0 / Math.Log(2);
            ValueRef tmp = gen.Pop();
            gen.constScalar(0.5 * conv);
            gen.push(tmp);
            csqnorm();
            log();
            gen.mulScalar();
            gen.push(tmp);
            cimag();
            gen.push(tmp);
            creal();
            atan2();
            gen.constScalar(conv);
            gen.mulScalar();
            complex();
        }

        /// <summary>
        /// Calculates the complex logarithm of the last complex number, with base 10, on the stack.
        /// </summary>
        public virtual void clog10()
        {
            // 1/ln 10 is about 0.4343. The real part is log10|z| and the angle is scaled by the
            // same factor. For example 100 gives 2.
            double conv = 1.0 / Math.Log(10);
            ValueRef tmp = gen.Pop();
            gen.constScalar(0.5 * conv);
            gen.push(tmp);
            csqnorm();
            log();
            gen.mulScalar();
            gen.push(tmp);
            cimag();
            gen.push(tmp);
            creal();
            atan2();
            gen.constScalar(conv);
            gen.mulScalar();
            complex();
        }

        /// <summary>
        /// Returns the real part of the last complex number on the stack.
        /// </summary>
        public virtual void creal()
        {
            gen.realPart();
        }

        /// <summary>
        /// Returns the imaginary part of the last complex number on the stack.
        /// </summary>
        public virtual void cimag()
        {
            gen.imaginaryPart();
        }

        /// <summary>
        /// Pushes the complex number specified by the two given numbers.
        /// </summary>
        /// <param name="r">real part</param>
        /// <param name="i">imaginary part</param>
        public void complex(double r, double i)
        {
            gen.constScalar(r);
            gen.constScalar(i);
            complex();
        }

        /// <summary>
        /// Returns the reciprocal of the last number on the stack.
        /// Rounds to nearest.
        /// </summary>
        public virtual void rcp_rn()
        {
            intrinsScalar("rcp_rn");
        }

        /// <summary>
        /// Returns the reciprocal of the last number on the stack.
        /// Rounds up.
        /// </summary>
        public virtual void rcp_ru()
        {
            intrinsScalar("rcp_ru");
        }

        /// <summary>
        /// Returns the reciprocal of the last number on the stack.
        /// Rounds to zero.
        /// </summary>
        public virtual void rcp_rz()
        {
            intrinsScalar("rcp_rz");
        }

        /// <summary>
        /// Returns a fast, appropriate divide of two numbers.
        /// </summary>
        public virtual void div_approx()
        {
            intrinsScalar("div_approx", 2);
        }

        /// <summary>
        /// Combines the last two numbers on the stack into a single complex number.
        /// The first number popped becomes the imaginary part. The second number popped becomes
        /// the real part.
        /// </summary>
        public virtual void complex()
        {
            gen.makeComplex();
        }

        /// <summary>
        /// Returns the complex conjugate of the last number on the stack.
        /// </summary>
        public virtual void conj()
        {
            // Negates only the imaginary part, so 3+4i gives 3-4i.
            var tmp = gen.Pop();
            gen.push(tmp);
            creal();
            gen.push(tmp);
            cimag();
            gen.opScalar(OperatorTypes.OP_NEGATE);
            complex();
        }

        /// <summary>
        /// The condition, the then-value and the else-value are pushed in that order before condIf.
        /// The result is 0 for 0, -1 for negatives and 1 for positives.
        /// </summary>
        public virtual void sign()
        {
            ValueRef v = gen.Pop();
            gen.push(v);
            gen.constInt(0);
            gen.compareInt(IntPredicate.IntEQ);
            gen.constInt(0);
            {
                gen.push(v);
                gen.constInt(0);
                gen.compareInt(IntPredicate.IntSLT);
                gen.constInt(-1);
                gen.constInt(1);
                gen.condIf();
            }
            gen.condIf();
        }

        /// <summary>
        /// Same nesting as sign(). Unordered compares treat NaN as equal to 0, so NaN yields 0.
        /// </summary>
        public virtual void fsign()
        {
            ValueRef v = gen.Pop();
            gen.push(v);
            gen.constScalar(0);
            gen.compareScalar(RealPredicate.RealUEQ);
            gen.constScalar(0);
            {
                gen.push(v);
                gen.constScalar(0);
                gen.compareScalar(RealPredicate.RealULT);
                gen.constScalar(-1);
                gen.constScalar(1);
                gen.condIf();
            }
            gen.condIf();
        }

        public virtual void csign()
        {
            ValueRef v = gen.Pop();
            gen.push(v);
            cimag();
            gen.constScalar(0);
            gen.compareScalar(RealPredicate.RealUEQ);
            gen.constScalar(0);
            {
                gen.push(v);
                creal();
                fsign();
            }
            gen.condIf();
        }

        public virtual void sqrt()
        {
            // The integer is converted to scalar, the root taken, and the value converted back.
            // For example 10 gives about 3.162 before the conversion back to int.
            gen.i2f(gen.scalar_TYPE);
            fsqrt();
            gen.f2i(gen.int_TYPE);
        }

        public virtual void fsqrt()
        {
            intrinsScalar(singleScalar ? fsqrt_ : dsqrt);
        }

        public virtual void csqrt()
        {
            var c = gen.tag();
            csqnorm();
            var nc = gen.Pop();
            gen.constScalar(0.5);
            gen.push(nc);
            gen.push(c);
            creal();
            gen.addScalar();
            gen.mulScalar();
            fsqrt();
            gen.constScalar(0.5);
            gen.push(nc);
            gen.push(c);
            creal();
            gen.opScalar(OperatorTypes.OP_SUB);
            gen.mulScalar();
            fsqrt();
            gen.push(c);
            cimag();
            gen.constScalar(0);
            // The sign of the imaginary part of the result follows the sign of the input's
            // imaginary part, with 0 counted as positive.
            gen.compareScalar(RealPredicate.RealUGE);

            gen.constScalar(1);
            gen.constScalar(-1);
            gen.condIf();
            gen.mulScalar();
            complex();
        }

        /// <summary>
        /// Calculates the reciprocal square root of the last number on the stack.
        /// </summary>
        public virtual void frsqrt()
        {
            gen.constScalar(1);
            gen.swap();
            fsqrt();
            gen.opScalar(OperatorTypes.OP_DIVIDE);
        }

        public virtual void tan()
        {
            intrinsScalar(singleScalar ? "tanf" : "tand");
        }

        /// <summary>
        /// For z = x + iy, the denominator is cos^2 x + sinh^2 y. The real part is sin x cos x /
        /// den and the imaginary part is cosh y sinh y / den.
        /// </summary>
        public virtual void ctan()
        {
            var c = gen.Pop();
            gen.push(c);
            creal();
            cos();
            var mae = gen.Pop();
            gen.push(c);
            cimag();
            sinh();
            var shi2 = gen.Pop();
            gen.push(mae);
            gen.dup();
            gen.mulScalar();
            gen.push(shi2);
            gen.dup();
            gen.mulScalar();
            gen.addScalar();
            var den = gen.Pop();
            gen.push(c);
            creal();
            sin();
            gen.push(mae);
            gen.mulScalar();
            gen.push(den);
            gen.opScalar(OperatorTypes.OP_DIVIDE);
            gen.push(c);
            cimag();
            cosh();
            gen.push(shi2);
            gen.mulScalar();
            gen.push(den);
            gen.opScalar(OperatorTypes.OP_DIVIDE);
            complex();
        }

        /// <summary>
        /// Calculates the hyperbolic cosine of the last number on the stack.
        /// </summary>
        public virtual void cosh()
        {
            // 0.5*(e^x + e^-x), so 0 gives 1.
            var tmp = gen.Pop();
            gen.constScalar(0.5f);
            gen.push(tmp);
            exp();
            gen.push(tmp);
            gen.opScalar(OperatorTypes.OP_NEGATE);
            exp();
            gen.addScalar();
            gen.mulScalar();
        }

        /// <summary>
        /// Calculates the hyperbolic sine of the last number on the stack.
        /// </summary>
        public virtual void sinh()
        {
            // 0.5*(e^x - e^-x), so 0 gives 0.
            var tmp = gen.Pop();
            gen.constScalar(0.5);
            gen.push(tmp);
            exp();
            gen.push(tmp);
            gen.opScalar(OperatorTypes.OP_NEGATE);
            exp();
            gen.opScalar(OperatorTypes.OP_SUB);
            gen.mulScalar();
        }

        /// <summary>
        /// Calculates the hyperbolic tangent of the last number on the stack.
        /// </summary>
        public virtual void tanh()
        {
            // (e^x - e^-x)/(e^x + e^-x), with both exponentials computed once and reused. For
            // example 0 gives 0/2 = 0.
            var tmp = gen.Pop();
            gen.push(tmp);
            exp();
            ValueRef expx = gen.Pop();
            gen.push(tmp);
            gen.opScalar(OperatorTypes.OP_NEGATE);
            exp();
            ValueRef expmx = gen.Pop();
            gen.push(expx);
            gen.push(expmx);
            gen.opScalar(OperatorTypes.OP_SUB);
            gen.push(expx);
            gen.push(expmx);
            gen.opScalar(OperatorTypes.OP_ADD);
            gen.opScalar(OperatorTypes.OP_DIVIDE);
        }

        /// <summary>
        /// Calculates the hyperbolic cosine of the last complex number on the stack.
        /// </summary>
        public virtual void ccosh()
        {
            // (e^z + e^-z)/2. tag() keeps z for the second exponential.
            var c = gen.tag();
            cexp();

            gen.push(c);
            gen.opComplex(OperatorTypes.OP_NEGATE);
            cexp();

            gen.opComplex(OperatorTypes.OP_ADD);
            gen.constScalar(0.5);
            gen.opComplexReal(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Calculates the hyperbolic sine of the last complex number on the stack.
        /// </summary>
        public virtual void csinh()
        {
            // (e^z - e^-z)/2, built the same way as ccosh.
            var c = gen.tag();
            cexp();
            gen.push(c);
            gen.opComplex(OperatorTypes.OP_NEGATE);
            cexp();
            gen.opComplex(OperatorTypes.OP_SUB);
            gen.constScalar(0.5);
            gen.opComplexReal(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Calculates the hyperbolic tangent of the last complex number on the stack.
        /// </summary>
        public virtual void ctanh()
        {
            //c(x) = tanh(x) = (epx-emx)/(epx+emx)
            var c = gen.tag();
            cexp();
            // tag() leaves each exponential on the stack for the subtraction while keeping handles
            // for the sum.
            var epx = gen.tag();
            gen.push(c);
            gen.opComplex(OperatorTypes.OP_NEGATE);
            cexp();
            var emx = gen.tag();
            gen.opComplex(OperatorTypes.OP_SUB);

            gen.push(epx);
            gen.push(emx);
            gen.opComplex(OperatorTypes.OP_ADD);

            gen.opComplex(OperatorTypes.OP_DIVIDE);
        }

        /// <summary>
        /// Calculates the complex inverse hyperbolic sine of the last number on the stack:
        /// log(z + sqrt(z*z + 1)).
        /// </summary>
        public virtual void casinh()
        {
            var z = gen.Pop();
            gen.push(z);
            gen.push(z);
            gen.push(z);
            gen.mulComplex();
            complex(1, 0);
            gen.addComplex();
            csqrt();
            gen.addComplex();
            clog();
        }

        /// <summary>
        /// Calculates the complex inverse hyperbolic cosine of the last number on the stack:
        /// log(z + sqrt(z + 1) * sqrt(z - 1)).
        /// </summary>
        public virtual void cacosh()
        {
            var z = gen.Pop();
            gen.push(z);
            gen.push(z);
            complex(1, 0);
            gen.addComplex();
            csqrt();
            gen.push(z);
            complex(1, 0);
            gen.opComplex(OperatorTypes.OP_SUB);
            csqrt();
            gen.mulComplex();
            gen.addComplex();
            clog();
        }

        /// <summary>
        /// Calculates the complex inverse hyperbolic tangent of the last number on the stack:
        /// 0.5 * (log(1 + z) - log(1 - z)).
        /// </summary>
        public virtual void catanh()
        {
            var z = gen.Pop();
            complex(1, 0);
            gen.push(z);
            gen.addComplex();
            clog();
            complex(1, 0);
            gen.push(z);
            gen.opComplex(OperatorTypes.OP_SUB);
            clog();
            gen.opComplex(OperatorTypes.OP_SUB);
            gen.constScalar(0.5);
            gen.opComplexReal(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Calculates the inverse hyperbolic cosine of the last number on the stack.
        /// </summary>
        public virtual void acosh()
        {
            // Declared with an explicit single-scalar signature, which matches intrinsScalar with
            // one argument.
            intrins(singleScalar ? "acoshf" : "acoshd", gen.scalar_TYPE, gen.scalar_TYPE);
        }

        /// <summary>
        /// Calculates the inverse hyperbolic sine of the last number on the stack.
        /// </summary>
        public virtual void asinh()
        {
            intrins(singleScalar ? "asinhf" : "asinhd", gen.scalar_TYPE, gen.scalar_TYPE);
        }

        /// <summary>
        /// Calculates the inverse hyperbolic tangent of the last number on the stack.
        /// </summary>
        public virtual void atanh()
        {
            intrins(singleScalar ? "atanhf" : "atanhd", gen.scalar_TYPE, gen.scalar_TYPE);
        }

        /// <summary>
        /// Performs a binary "and" (conjunction) operation on the last two numbers
        /// on the stack.
        /// </summary>
        public virtual void and()
        {
            gen.opInt(OperatorTypes.OP_LOG_AND);
        }

        /// <summary>
        /// Performs a binary "or" (disjunction) operation on the last two numbers on the stack.
        /// </summary>
        public virtual void or()
        {
            gen.opInt(OperatorTypes.OP_LOG_OR);
        }

        /// <summary>
        /// Performs a unary "not" (negation) operation on the last number on the stack.
        /// </summary>
        public virtual void not()
        {
            gen.opInt(OperatorTypes.OP_INVERT);
        }

        /// <summary>
        /// Performs a binary shift-left operation on the last number on the stack.
        /// </summary>
        public virtual void shl()
        {
            gen.opInt(OperatorTypes.OP_SHIFTLEFT);
        }

        /// <summary>
        /// Performs a binary shift-right operation on the last number on the stack.
        /// </summary>
        public virtual void shr()
        {
            gen.opInt(OperatorTypes.OP_SHIFTRIGHT);
        }

        /// <summary>
        /// Performs a binary "xor" (exclusive or) operation on the last two numbers
        /// on the stack.
        /// </summary>
        public virtual void xor()
        {
            gen.opInt(OperatorTypes.OP_LOG_XOR);
        }
        /// <summary>
        /// Performs a binary "and" (conjunction) operation on the last two numbers
        /// on the stack.
        /// </summary>
        public void fand()
        {
            // Each operand is converted to int and pushed back in its original order, so
            // non-commutative operations such as shifts keep left and right intact.
            ValueRef v1 = gen.f2i(gen.Pop());
            ValueRef v2 = gen.f2i(gen.Pop());
            gen.push(v2);
            gen.push(v1);
            and();
            gen.i2f(gen.scalar_TYPE);
        }

        /// <summary>
        /// Performs a binary "or" (disjunction) operation on the last two numbers on the stack.
        /// </summary>
        public void @for()
        {
            ValueRef v1 = gen.f2i(gen.Pop());
            ValueRef v2 = gen.f2i(gen.Pop());
            gen.push(v2);
            gen.push(v1);
            or();
            gen.i2f(gen.scalar_TYPE);
        }

        /// <summary>
        /// Performs a unary "not" (negation) operation on the last number on the stack.
        /// </summary>
        public void fnot()
        {
            // A single operand is converted in place on the stack, and the result is converted
            // back to scalar.
            gen.f2i(gen.int_TYPE);
            not();
            gen.i2f(gen.scalar_TYPE);
        }

        /// <summary>
        /// Performs a binary shift-left operation on the last number on the stack.
        /// </summary>
        public void fshl()
        {
            ValueRef v1 = gen.f2i(gen.Pop());
            ValueRef v2 = gen.f2i(gen.Pop());
            gen.push(v2);
            gen.push(v1);
            shl();
            gen.i2f(gen.scalar_TYPE);
        }

        /// <summary>
        /// Performs a binary shift-right operation on the last number on the stack.
        /// </summary>
        public void fshr()
        {
            ValueRef v1 = gen.f2i(gen.Pop());
            ValueRef v2 = gen.f2i(gen.Pop());
            gen.push(v2);
            gen.push(v1);
            shr();
            gen.i2f(gen.scalar_TYPE);
        }

        /// <summary>
        /// Performs a binary "xor" (exclusive or) operation on the last two numbers
        /// on the stack.
        /// </summary>
        public void fxor()
        {
            ValueRef v1 = gen.f2i(gen.Pop());
            ValueRef v2 = gen.f2i(gen.Pop());
            gen.push(v2);
            gen.push(v1);
            xor();
            gen.i2f(gen.scalar_TYPE);
        }

        /// <summary>
        /// Raises the first out of the last two numbers on the stack to the power of the second.
        /// </summary>
        public virtual void pow()
        {
            // Base and result are integers but the power is taken in floating point with an
            // integer exponent. For example 2 and 10 give 1024.
            var tmp = gen.Pop();
            gen.i2f(gen.scalar_TYPE);
            gen.push(tmp);
            intrins(singleScalar ? fpowi : dpowi, gen.scalar_TYPE, gen.scalar_TYPE, gen.int_TYPE);
            gen.f2i(gen.int_TYPE);
        }
        
        /// <summary>
        /// Raises the first out of the last two numbers on the stack to the power of the second.
        /// </summary>
        public virtual void fpow()
        {
            intrinsScalar(singleScalar ? fpow_ : dpow, 2);
        }

        /// <summary>
        /// For two complex numbers, c1 and c2, calculates c1^c2 and pushes it to the stack.
        /// </summary>
        public virtual void cpow()
        {
            // The exponent c1 is popped first and the base stays underneath. The result has
            // magnitude exp(0.5*re(c1)*ln|a|^2 - im(c1)*arg a) and angle 0.5*im(c1)*ln|a|^2 +
            // re(c1)*arg a.
            var c1 = gen.Pop();
            var a1 = gen.tag();
            csqnorm();
            var x = gen.tag();
            log();
            var r = gen.Pop();

            gen.push(a1);
            cimag();
            gen.push(a1);
            creal();
            atan2();

            var t = gen.Pop();
            gen.constScalar(0.5);
            gen.push(c1);
            creal();
            gen.push(r);
            gen.mulScalar();
            gen.mulScalar();
            gen.push(c1);
            cimag();
            gen.push(t);
            gen.mulScalar();
            gen.opScalar(OperatorTypes.OP_SUB);
            exp();
            var a = gen.Pop();
            gen.constScalar(0.5);
            gen.push(c1);
            cimag();
            gen.push(r);
            gen.mulScalar();
            gen.mulScalar();
            gen.push(c1);
            creal();
            gen.push(t);
            gen.mulScalar();
            gen.addScalar();
            // polar() pops the magnitude first, so the angle must already be below it. For example
            // base e and exponent 2 give r = 2 and t = 0, so the magnitude is e^2 and the angle is
            // 0.
            gen.push(a);
            polar();
        }

        /// <summary>
        /// The real base stays on the stack through tag() and is widened to a complex value with
        /// imaginary part 0 before cpow.
        /// </summary>
        public virtual void rcpow()
        {
            var tmp = gen.Pop();
            gen.tag();
            gen.constScalar(0);
            complex();
            gen.push(tmp);
            cpow();
        }

        /// <summary>
        /// The real exponent on top is widened to a complex value with imaginary part 0.
        /// </summary>
        public virtual void crpow()
        {
            gen.constScalar(0);
            complex();
            cpow();
        }

        /// <summary>
        /// Performs a linear interpolation between out of the two numbers last on the stack.
        /// </summary>
        public virtual void lerp()
        {
            // Stack order is v0, v1, t with t on top. The result is v0*(1 - t) + v1*t, so v0 = 0,
            // v1 = 8, t = 0.25 gives 2.
            var t = gen.Pop();
            var v1 = gen.Pop();
            var v0 = gen.Pop();
            gen.push(v0);
            gen.constScalar(1);
            gen.push(t);
            gen.opScalar(OperatorTypes.OP_SUB);
            gen.mulScalar();
            gen.push(v1);
            gen.push(t);
            gen.mulScalar();
            gen.addScalar();
        }

        public virtual void rem()
        {
            gen.opInt(OperatorTypes.OP_REMAINDER);
        }

        public virtual void frem()
        {
            gen.opScalar(OperatorTypes.OP_REMAINDER);
        }

        /// <summary>
        /// Expects the target pointer below the operand on the stack. Operators with no runtime
        /// function for the chosen precision throw NotSupportedException.
        /// </summary>
        public virtual void fatomicOp(OperatorTypes op)
        {
            string fn;
            switch (op)
            {
                default:
                    throw new NotSupportedException();
                case OperatorTypes.OP_ADD_ASSIGN:
                    fn = singleScalar ? fatomicadd : datomicadd;
                    break;
                case OperatorTypes.OP_MULTIPLY_ASSIGN:
                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                    fn = singleScalar ? fatomicmul : datomicmul;
                    break;
                case OperatorTypes.OP_SUB_ASSIGN:
                    // Subtraction has no runtime function of its own: the operand is negated and
                    // the add path is used, so x -= 3 becomes x += -3.
                    gen.opScalar(OperatorTypes.OP_NEGATE);
                    fatomicOp(OperatorTypes.OP_ADD_ASSIGN);
                    return;
                case OperatorTypes.OP_DIVIDE_ASSIGN:
                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                    fn = singleScalar ? fatomicdiv : datomicdiv;
                    break;
                case OperatorTypes.OP_POW_ASSIGN:
                case OperatorTypes.OP_PW_POW_ASSIGN:
                    fn = singleScalar ? fatomicpow : datomicpow;
                    break;
                case OperatorTypes.OP_MIN_ASSIGN:
                    fn = singleScalar ? fatomicmin : datomicmin;
                    break;
                case OperatorTypes.OP_MAX_ASSIGN:
                    fn = singleScalar ? fatomicmax : datomicmax;
                    break;
            }
            intrins(fn, gen.scalar_TYPE, gen.pointerType("scalar*", gen.scalar_TYPE,AddressSpace.Default), gen.scalar_TYPE);
        }

        /// <summary>
        /// Integer form of fatomicOp. The target pointer lies below the operand, and operators not
        /// listed throw NotSupportedException.
        /// </summary>
        public virtual void atomicOp(OperatorTypes op)
        {
            string fn;
            switch (op)
            {
                default:
                    throw new NotSupportedException();
                case OperatorTypes.OP_ADD_ASSIGN:
                    fn = atomicadd;
                    break;
                case OperatorTypes.OP_MULTIPLY_ASSIGN:
                    fn = atomicmul;
                    break;
                case OperatorTypes.OP_SUB_ASSIGN:
                    // Same rewrite as the floating-point path: the operand is negated and added,
                    // so x -= 3 becomes x += -3.
                    gen.opInt(OperatorTypes.OP_NEGATE);
                    atomicOp(OperatorTypes.OP_ADD_ASSIGN);
                    return;
                case OperatorTypes.OP_DIVIDE_ASSIGN:
                    fn = atomicdiv;
                    break;
                case OperatorTypes.OP_POW_ASSIGN:
                    fn = atomicpow;
                    break;
                case OperatorTypes.OP_MIN_ASSIGN:
                    fn = atomicmin;
                    break;
                case OperatorTypes.OP_MAX_ASSIGN:
                    fn = atomicmax;
                    break;
                case OperatorTypes.OP_AND_ASSIGN:
                    fn = atomicand;
                    break;
                case OperatorTypes.OP_OR_ASSIGN:
                    fn = atomicor;
                    break;
                case OperatorTypes.OP_XOR_ASSIGN:
                    fn = atomicxor;
                    break;
            }
            intrins(fn, gen.int_TYPE, gen.pointerType("int*", gen.int_TYPE,AddressSpace.Default), gen.int_TYPE);
        }

        /// <summary>
        /// Takes a pointer to a pointer and the new pointer value.
        /// </summary>
        public virtual void atomicSet()
        {
            intrins(atomicset, gen.pvoid_TYPE, gen.ppvoid_TYPE, gen.pvoid_TYPE);
        }

        /// <summary>
        /// Every pointer conversion casts to the default address space with the given element type.
        /// </summary>
        public virtual void ptrSharedToGeneric(TypeRef elemType)
        {
            gen.bitCast(gen.pointerType(null,elemType, AddressSpace.Default));
        }

        public virtual void ptrGlobalToGeneric(TypeRef elemType)
        {
            gen.bitCast(gen.pointerType(null, elemType, AddressSpace.Default));
        }

        public virtual void ptrGenericToShared(TypeRef elemType)
        {
            gen.bitCast(gen.pointerType(null, elemType, AddressSpace.Default));
        }

        /// <summary>
        /// Only OpenCL targets get a barrier call, and every other target emits nothing. The void
        /// call result left on the stack is dropped.
        /// </summary>
        public virtual void barrier()
        {
            if (gen.target == LLVMTarget.Generic_OpenCL)
            {
                intrins("opencl.barrier", gen.void_TYPE);
                gen.Pop();
            }
        }

        public virtual void nop()
        {
            // The void call result is popped so the stack stays balanced.
            intrins("llvm.donothing", gen.void_TYPE);
            gen.Pop();
        }

        /// <summary>
        /// Operands are popped in reverse of push order, so the stack must hold pointer, compare
        /// value and new value, with the new value on top.
        /// </summary>
        public virtual void atomicCAS()
        {
            ValueRef data = gen.Pop();
            ValueRef cmp = gen.Pop();
            ValueRef ptr = gen.Pop();

            gen.push(global::LLVM.Core.buildCmpXchg((BuilderRef)(LLVMCodeGenerator)gen, ptr, cmp, data, global::LLVM.Core.AtomicOrdering.Unordered, global::LLVM.Core.SynchronizationScope.CrossThread));
        }

        /// <summary>
        /// The exchange runs on the integer type of the same width as the scalar. Pointer, compare
        /// value and new value are reinterpreted bit for bit, and the result is cast back to
        /// scalar.
        /// </summary>
        public virtual void fatomicCAS()
        {
            ValueRef data = gen.Pop();
            ValueRef cmp = gen.Pop();
            ValueRef ptr = gen.Pop();

            gen.push(ptr);
            gen.bitCast(gen.pointerType(null, gen.scalar_intequiv_TYPE,AddressSpace.Default));
            gen.push(cmp);
            gen.bitCast(gen.scalar_intequiv_TYPE);
            gen.push(data);
            gen.bitCast(gen.scalar_intequiv_TYPE);

            atomicCAS();
            // Reinterprets the integer result of the exchange back as a scalar with the same bits.
            gen.bitCast(gen.scalar_TYPE);
        }

        /// <summary>
        /// Reinterprets the scalar bits as an integer of the same width and tests them under a
        /// mask. The result is widened to a 32-bit 0 or 1.
        /// </summary>
        public virtual void isNaN()
        {
            gen.bitCast(singleScalar ? gen.int_TYPE : gen.long_TYPE);
            if (singleScalar)
                gen.constUInt32(0x7FFFFFFFu);
            else
                gen.constUInt64(0x7FFFFFFFFFFFFFFFul);
            gen.opInt(OperatorTypes.OP_LOG_AND);

            if (singleScalar)
                gen.constUInt32(0x7F800000u);
            else
                gen.constUInt64(0x7FF0000000000000ul);
            gen.compareInt(IntPredicate.IntUGT);
            gen.upcastI1toI32();
        }

        public virtual void isInf()
        {
            gen.bitCast(singleScalar ? gen.int_TYPE : gen.long_TYPE);
            if (singleScalar)
                gen.constUInt32(0x7FFFFFFFu);
            else
                gen.constUInt64(0x7FFFFFFFFFFFFFFFul);
            gen.opInt(OperatorTypes.OP_LOG_AND);

            if (singleScalar)
                gen.constUInt32(0x7F800000u);
            else
                gen.constUInt64(0x7FF0000000000000ul);
            gen.compareInt(IntPredicate.IntEQ);
            gen.upcastI1toI32();
        }

        /// <summary>
        /// Result is NOT (isNaN OR isInf), applied to the 32-bit flags.
        /// </summary>
        public virtual void isFinite()
        {
            var v = gen.Pop();
            gen.push(v);
            isNaN();
            gen.push(v);
            isInf();
            gen.opInt(OperatorTypes.OP_LOG_OR);
            gen.opInt(OperatorTypes.OP_INVERT);
        }

        /// <summary>
        /// True when either component is NaN.
        /// </summary>
        public virtual void cisNaN()
        {
            var v = gen.Pop();
            gen.push(v);
            creal();
            isNaN();
            gen.push(v);
            cimag();
            isNaN();
            gen.opInt(OperatorTypes.OP_LOG_OR);
        }

        /// <summary>
        /// True when either component is infinite.
        /// </summary>
        public virtual void cisInf()
        {
            var v = gen.Pop();
            gen.push(v);
            creal();
            isInf();
            gen.push(v);
            cimag();
            isInf();
            gen.opInt(OperatorTypes.OP_LOG_OR);
        }

        /// <summary>
        /// True only when both components are finite.
        /// </summary>
        public virtual void cisFinite()
        {
            var v = gen.Pop();
            gen.push(v);
            creal();
            isFinite();
            gen.push(v);
            cimag();
            isFinite();
            gen.opInt(OperatorTypes.OP_LOG_AND);
        }

        /// <summary>
        /// Takes a data pointer and an element count and returns one scalar.
        /// </summary>
        public virtual void vsum()
        {
            if (singleScalar)
            {
                intrins("vsumf", gen.float32_TYPE, gen.pfloat32_TYPE,  gen.int_TYPE);
            }
            else
            {
                intrins("vsumd", gen.float64_TYPE, gen.pfloat64_TYPE,  gen.int_TYPE);
            };
        }

        public virtual void vmean()
        {
            if (singleScalar)
            {
                intrins("vmeanf", gen.float32_TYPE, gen.pfloat32_TYPE,gen.int_TYPE);
            }
            else
            {
                intrins("vmeand", gen.float64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        public virtual void vprod()
        {
            if (singleScalar)
            {
                intrins("vprodf", gen.float32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("vprodd", gen.float64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        public virtual void vmin()
        {
            if (singleScalar)
            {
                intrins("vminf", gen.float32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("vmind", gen.float64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        public virtual void vmax()
        {
            if (singleScalar)
            {
                intrins("vmaxf", gen.float32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("vmaxd", gen.float64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        private void aggreg(string fnf, string fnd)
        {
            if (singleScalar)
            {
                intrins(fnf, gen.float32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins(fnd, gen.float64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        /// <summary>
        /// Takes two pointer and count pairs, one per vector.
        /// </summary>
        public virtual void vdotprod()
        {
            if (singleScalar)
            {
                intrins("vdotprodf", gen.float32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE, gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("vdotprodd", gen.float64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE, gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        /// <summary>
        /// Allocation and reference counting go through the pm_ runtime functions.
        /// </summary>
        public virtual void memAlloc()
        {
            intrins("pm_alloc", gen.pvoid_TYPE, gen.int_TYPE);
        }

        public virtual void memFree()
        {
            intrins("pm_free", gen.void_TYPE, gen.pvoid_TYPE);
        }

        public virtual void memAddref()
        {
            intrins("pm_addref", gen.void_TYPE, gen.pvoid_TYPE);
        }

        public virtual void memReleaseRef()
        {
            intrins("pm_release", gen.void_TYPE, gen.pvoid_TYPE);
        }

        /// <summary>
        /// Takes three scalars and a count and returns a new array.
        /// </summary>
        public virtual void seq()
        {
            if (singleScalar)
            {
                intrins("seqf", gen.pfloat32_TYPE, gen.float32_TYPE, gen.float32_TYPE, gen.float32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("seqd", gen.pfloat64_TYPE, gen.float64_TYPE, gen.float64_TYPE, gen.float64_TYPE, gen.int_TYPE);
            };
        }

        public virtual void linspace()
        {
            if (singleScalar)
            {
                intrins("linspacef", gen.pfloat32_TYPE, gen.float32_TYPE, gen.float32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("linspaced", gen.pfloat64_TYPE, gen.float64_TYPE, gen.float64_TYPE, gen.int_TYPE);
            };
        }

        public virtual void transpose()
        {
            if (singleScalar)
            {
                intrins("transposef", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("transposed", gen.pfloat64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE, gen.int_TYPE);
            };
        }

        public virtual void eye()
        {
            if (singleScalar)
            {
                intrins("eyef", gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("eyed", gen.pfloat64_TYPE, gen.int_TYPE);
            };
        }

        /// <summary>
        /// Fills the array in place with one value over the given count and returns nothing.
        /// </summary>
        public virtual void constm()
        {
            if (singleScalar)
            {
                intrins("constmf", gen.void_TYPE, gen.pfloat32_TYPE, gen.float32_TYPE, 
                    gen.int_TYPE);
            }
            else
            {
                intrins("constmd", gen.void_TYPE, gen.pfloat64_TYPE, gen.float64_TYPE, 
                    gen.int_TYPE);
            };
        }

        public virtual void memZero()
        {
            intrins("memzero", gen.void_TYPE, gen.pvoid_TYPE, gen.int_TYPE);
        }

        public virtual void copy()
        {
            if (singleScalar)
            {
                intrins("copyf", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("copyd", gen.pfloat64_TYPE, gen.pfloat64_TYPE, 
                    gen.int_TYPE);
            };
        }

        public virtual void reshape()
        {
            if (singleScalar)
            {
                intrins("reshapef", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("reshaped", gen.pfloat64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE, gen.int_TYPE);
            };
        }

        public virtual void repmat3()
        {
            if (singleScalar)
            {
                intrins("repmat3f", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE, gen.int_TYPE, gen.int_TYPE,
                    gen.int_TYPE, gen.int_TYPE, gen.int_TYPE);
            }
            else
            {
                intrins("repmat3d", gen.pfloat64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE, gen.int_TYPE, gen.int_TYPE,
                    gen.int_TYPE, gen.int_TYPE, gen.int_TYPE);
            };
        }

        public virtual void repmat2()
        {
            if (singleScalar)
            {
                intrins("repmat2f", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE, gen.int_TYPE, gen.int_TYPE,
                    gen.int_TYPE);
            }
            else
            {
                intrins("repmat2d", gen.pfloat64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE, gen.int_TYPE, gen.int_TYPE,
                    gen.int_TYPE);
            };
        }

        public virtual void repmat1()
        {
            if (singleScalar)
            {
                intrins("repmat1f", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE,gen.int_TYPE);
            }
            else
            {
                intrins("repmat1d", gen.pfloat64_TYPE, gen.pfloat64_TYPE,gen.int_TYPE,
                    gen.int_TYPE);
            };
        }

        public virtual void shuffledims()
        {
            if (singleScalar)
            {
                intrins("shuffledimsf", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.int_TYPE, gen.int_TYPE, gen.int_TYPE, gen.pint_TYPE, gen.pint_TYPE, gen.pint_TYPE);
            }
            else
            {
                intrins("shuffledimsd", gen.pfloat64_TYPE, gen.pfloat64_TYPE, gen.int_TYPE, gen.int_TYPE, gen.int_TYPE, gen.pint_TYPE, gen.pint_TYPE, gen.pint_TYPE);
            };
        }

        public virtual void mmult()
        {
            if (singleScalar)
            {
                intrins("mmultf", gen.pfloat32_TYPE, gen.pfloat32_TYPE, gen.pfloat32_TYPE,gen.int_TYPE,
                    gen.int_TYPE, gen.int_TYPE,
                    gen.int_TYPE);
            }
            else
            {
                intrins("mmultd", gen.pfloat64_TYPE, gen.pfloat64_TYPE, gen.pfloat64_TYPE,gen.int_TYPE,
                    gen.int_TYPE, gen.int_TYPE,
                    gen.int_TYPE);
            };
        }

        /// <summary>
        /// Defines an inline __threadidx that always returns 0.
        /// </summary>
        public virtual void defineExports()
        {
            gen.beginFunction("__threadidx",gen.int_TYPE,AddressSpace.Default, FunctionFlags.Inline, new LLVMArgumentDecl[0]);
            gen.constInt(0);
            gen.retArg();
            gen.endFunction();
        }
    }
}
