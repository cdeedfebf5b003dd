/*
 * Defines the arithmetic contracts that generic numeric code uses for an element type R, whether
 * real or complex. ICalculator<R> combines conversions to and from double, int and QValue with
 * arithmetic, comparison, min/max and logical operations on R. It also has mixed operations whose
 * second operand is a double or single precision complex. IComplexCalculator<C> gives the matching
 * set for a complex type C. The generic operation interfaces take a calculator instance as their
 * first argument, so one operation body works for any element type that has a calculator.
 */
using System;

namespace Quasar.Computations.Math
{
    public interface IDoubleConvertible<R>
    {
        double ToDouble(R a);
        R FromDouble(double a);
    }

    public interface IQValueConvertible<R>
    {
        QValue ToQValue(R a);
        R FromQValue(QValue a);
    }

    public interface IIntConvertible<R>
    {
        int ToInt(R a);
        R FromInt(int a);
    }

    /// <summary>
    /// Comparisons and logical operations return R rather than bool, so their results stay in the
    /// element type and can feed further arithmetic. Each mixed overload with a complex b returns a
    /// complex value of the same precision as b.
    /// </summary>
    public interface ICalculator<R> : IQValueConvertible<R>,
        IDoubleConvertible<R>,
        IIntConvertible<R>
    {
        R Negate(R a);

        R Add(R a, R b);
        R Subtract(R a, R b);
        R RevSubtract(R a, R b);
        R Mul(R a, R b);

        R Divide(R a, R b);
        R RevDivide(R a, R b);

        R Pow(R a, R b);
        R RevPow(R a, R b);

        R Equal(R a, R b);
        R NotEqual(R a, R b);
        R Less(R a, R b);
        R Le(R a, R b);
        R Greater(R a, R b);
        R Ge(R a, R b);

        R Min(R a, R b);
        R Max(R a, R b);

        R LogAnd(R a, R b);
        R LogOr(R a, R b);
        R LogNot(R a);

        Complex ToComplex(R a);
        FltComplex ToFltComplex(R a);

        Complex Add(R a, Complex b);
        Complex Subtract(R a, Complex b);
        Complex RevSubtract(R a, Complex b);
        Complex Mul(R a, Complex b);
        Complex Divide(R a, Complex b);
        Complex RevDivide(R a, Complex b);
        Complex Pow(R a, Complex b);
        Complex RevPow(R a, Complex b);

        Complex Equal(R a, Complex b);
        Complex NotEqual(R a, Complex b);

        // ------------- single precision complex-real
        FltComplex Add(R a, FltComplex b);
        FltComplex Subtract(R a, FltComplex b);
        FltComplex RevSubtract(R a, FltComplex b);
        FltComplex Mul(R a, FltComplex b);
        FltComplex Divide(R a, FltComplex b);
        FltComplex RevDivide(R a, FltComplex b);
        FltComplex Pow(R a, FltComplex b);
        FltComplex RevPow(R a, FltComplex b);

        FltComplex Equal(R a, FltComplex b);
        FltComplex NotEqual(R a, FltComplex b);
    }

    public interface IComplexConvertible<C>
    {
        C FromComplex(Complex a);
        Complex ToComplex(C a);
        C FromDouble(double a);
    }

    /// <summary>
    /// Real and Imag return double for any precision of C, and FromDouble builds a C from a real
    /// value.
    /// </summary>
    public interface IComplexCalculator<C> : IQValueConvertible<C>,
        IComplexConvertible<C>
    {
        C Conjugate(C r);
        double Real(C a);
        double Imag(C a);

        C Negate(C a);
        C Add(C a, C b);
        C Subtract(C a, C b);
        C RevSubtract(C a, C b);
        C Mul(C a, C b);
        C Divide(C a, C b);
        C RevDivide(C a, C b);
        C Pow(C a, C b);
        C RevPow(C a, C b);
        C Equal(C a, C b);
        C NotEqual(C a, C b);
    }

    /// <summary>
    /// The new() constraint lets generic code create the calculator T itself. op combines two R
    /// values, while the two cop overloads handle a real a paired with a complex b in either
    /// precision.
    /// </summary>
    public interface IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
    {
        R op(T t, R a, R b);
        FltComplex cop(T t, R a, FltComplex b);
        Complex cop(T t, R a, Complex b);
    }

    public interface IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
    {
        R op(T t, R a);
    }

    public interface IGenericComplexUnaryOperation<R, T> where T : IComplexCalculator<R>, new()
    {
        R op(T t, R a);
    }

    public interface IGenericComplexBinaryOperation<R, T> where T : IComplexCalculator<R>, new()
    {
        R op(T t, R a, R b);
    }
}
