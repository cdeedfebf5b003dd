/*
 * Wraps each arithmetic, comparison and logical operation of a calculator in its own field-less
 * struct that implements a generic unary or binary operation interface. Every `op` forwards its
 * operands to the same-named method of the calculator passed in, so the numeric work lives in the
 * calculator type `T`. Real-valued binary structs also have two `cop` overloads that pair a real
 * left operand with a `FltComplex` or `Complex` right operand; min, max, ordering and logical
 * structs throw `NotSupportedException` there. The Complex-prefixed structs require an
 * `IComplexCalculator<R>` and have only `op`, while `FastAdd` adds doubles directly without
 * calling the calculator.
 */
using System;

namespace Quasar.Computations.Math
{
    /// <summary>
    /// Stores a class name and a function name given at construction; since no `AttributeUsage` is
    /// declared, the defaults apply: any target, once per target, inherited.
    /// </summary>
    public class GeneratorAttribute : Attribute
    {
        /// <summary>
        /// Verbatim identifier because `class` is a C# keyword; both fields are public and set only
        /// by the constructor.
        /// </summary>
        public String @class;
        public String func;
        public GeneratorAttribute(String @class, String func) 
        {
            this.@class = @class;
            this.func = func;
        }
    }

    /// <summary>
    /// Each nested struct carries no state, so a default-constructed instance is a complete
    /// operation; all behaviour comes from the calculator argument.
    /// </summary>
    public static class GenericOperations
    {
        /// <summary>
        /// Unary counterpart of the binary structs below: one operand, result of the calculator's
        /// `Negate`.
        /// </summary>
        public struct Negate<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a)
            {
                return calculator.Negate(a);
            }
        }

        /// <summary>
        /// The `new()` constraint on `T` lets generic code create a calculator itself; `op` keeps
        /// both operands in `R`, while the `cop` overloads widen the result to the complex type of
        /// `b`.
        /// </summary>
        public struct Add<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Add(a, b);
            }

            /// <summary>
            /// The calculator overload is chosen by the static type of `b`, so the `FltComplex` and
            /// `Complex` paths reach different calculator methods and return results of different
            /// precision.
            /// </summary>
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.Add(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.Add(a, b);
            }
        }

        /// <summary>
        /// Operands go to `Subtract` as `a, b` in that order; unlike `Add`, swapping them changes
        /// the result.
        /// </summary>
        public struct Subtract<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Subtract(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.Subtract(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.Subtract(a, b);
            }
        }

        /// <summary>
        /// Forwards the operands in the same `a, b` order as `Subtract`; any reversal of roles is
        /// done inside the calculator's `RevSubtract`, not here.
        /// </summary>
        public struct RevSubtract<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.RevSubtract(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.RevSubtract(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.RevSubtract(a, b);
            }
        }

        public struct Mul<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Mul(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.Mul(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.Mul(a, b);
            }
        }

        /// <summary>
        /// Division by zero, and what it yields, is left entirely to the calculator's `Divide`;
        /// nothing is checked here.
        /// </summary>
        public struct Divide<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Divide(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.Divide(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.Divide(a, b);
            }
        }

        /// <summary>
        /// Like `RevSubtract`, the argument order is unchanged and the reversal belongs to the
        /// calculator method.
        /// </summary>
        public struct RevDivide<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.RevDivide(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.RevDivide(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.RevDivide(a, b);
            }
        }

        /// <summary>
        /// `op` keeps the power in `R`, while `cop` returns a complex result, which the calculator
        /// can use for powers that leave the real line.
        /// </summary>
        public struct Pow<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Pow(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.Pow(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.Pow(a, b);
            }
        }

        /// <summary>
        /// Mirrors `Pow` with the calculator's `RevPow`; all three overloads pass `a` first.
        /// </summary>
        public struct RevPow<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.RevPow(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.RevPow(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.RevPow(a, b);
            }
        }

        /// <summary>
        /// Only the real-real form works; both complex overloads throw, so callers must not send a
        /// complex right operand to min or max.
        /// </summary>
        public struct Min<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Min(a, b);
            }
            /// <summary>
            /// Throws before the calculator is touched, so no calculator method is needed for this
            /// mixed case.
            /// </summary>
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Same shape as `Min`: real operands forward to `Max`, complex right operands throw.
        /// </summary>
        public struct Max<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Max(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The comparison result comes back as `R`, not `bool`, so comparisons yield values of the
        /// element type that can feed further element-wise operations.
        /// </summary>
        public struct Less<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Less(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
            
        }

        /// <summary>
        /// Ordering comparisons are undefined for a complex right operand, so both `cop` overloads
        /// throw, as in `Less`.
        /// </summary>
        public struct Greater<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Greater(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Forwards to the calculator's `Le`; only the real-real case is supported.
        /// </summary>
        public struct Le<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Le(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Forwards to the calculator's `Ge`; complex right operands throw as in the other ordering
        /// structs.
        /// </summary>
        public struct Ge<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Ge(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Unlike the ordering comparisons, equality also accepts a complex right operand; the
        /// mixed result is returned as the complex type of `b`.
        /// </summary>
        public struct Equal<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Equal(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.Equal(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.Equal(a, b);
            }
        }

        /// <summary>
        /// Same structure as `Equal`, forwarding each overload to the calculator's `NotEqual`.
        /// </summary>
        public struct NotEqual<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.NotEqual(a, b);
            }

            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                return calculator.NotEqual(a, b);
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                return calculator.NotEqual(a, b);
            }
        }

        /// <summary>
        /// Logical operations accept only real operands; their result is in `R`, as with the
        /// comparisons.
        /// </summary>
        public struct LogAnd<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.LogAnd(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Mirrors `LogAnd` with the calculator's `LogOr`.
        /// </summary>
        public struct LogOr<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.LogOr(a, b);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Implements the binary interface but passes only `a` to the calculator; `b` is accepted
        /// and ignored, so any value can be supplied for it.
        /// </summary>
        public struct LogNot<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.LogNot(a);
            }
            public FltComplex cop(T calculator, R a, FltComplex b)
            {
                throw new NotSupportedException();
            }

            public Complex cop(T calculator, R a, Complex b)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The complex family constrains `T` to `IComplexCalculator&lt;R&gt;` and has no `cop`
        /// overloads, because both operands already share the calculator's type.
        /// </summary>
        public struct ComplexNegate<R, T> : IGenericComplexUnaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a)
            {
                return calculator.Negate(a);
            }
        }

        /// <summary>
        /// It has no min, max, ordering or logical members; only arithmetic, power and (in)equality
        /// have complex forms.
        /// </summary>
        public struct ComplexAdd<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Add(a, b);
            }
        }

        public struct ComplexSubtract<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Subtract(a, b);
            }
        }

        /// <summary>
        /// Argument order stays `a, b`; the reversal is left to the complex calculator, as in the
        /// real `RevSubtract`.
        /// </summary>
        public struct ComplexRevSubtract<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.RevSubtract(a, b);
            }
        }

        public struct ComplexMul<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Mul(a, b);
            }
        }

        public struct ComplexDivide<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Divide(a, b);
            }
        }

        public struct ComplexRevDivide<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.RevDivide(a, b);
            }
        }

        /// <summary>
        /// Forwards to the complex calculator's `Pow`, with `a` as the first argument.
        /// </summary>
        public struct ComplexPow<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Pow(a, b);
            }
        }

        public struct ComplexRevPow<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.RevPow(a, b);
            }
        }
        
        /// <summary>
        /// Equality is the only comparison given a complex-calculator form.
        /// </summary>
        public struct ComplexEqual<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.Equal(a, b);
            }
        }

        public struct ComplexNotEqual<R, T> : IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
        {
            public R op(T calculator, R a, R b)
            {
                return calculator.NotEqual(a, b);
            }
        }


        // Speed-optimized ADD SAMPLE
        public struct FastAdd : IGenericBinaryOperation<Double, Quasar.Computations.Math.GenericTypes.Double>
        {
            /// <summary>
            /// Fixed to `Double` operands with the `GenericTypes.Double` calculator, which is never
            /// used. Instead the sum uses the built-in `+`, so 1.5 and 2.25 give 3.75 with no
            /// calculator call.
            /// </summary>
            public Double op(Quasar.Computations.Math.GenericTypes.Double calculator, Double a, Double b)
            {
                return a + b;
            }

            public FltComplex cop(Quasar.Computations.Math.GenericTypes.Double calculator, Double a, FltComplex b)
            {
                // Casting `a` to `Single` before building the `FltComplex` drops precision. For
                // example, 16777217.0 becomes 16777216f, so the result can differ from adding the
                // full double.
                return new FltComplex((Single)a) + b;
            }

            public Complex cop(Quasar.Computations.Math.GenericTypes.Double calculator, Double a, Complex b)
            {
                // No narrowing here: the double goes straight into `Complex`, so `a` keeps full
                // precision before the addition.
                return new Complex(a) + b;
            }
        }
    }
}
