using Quasar.Computations;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Builds a QTypedObject with no arguments.
    /// </summary>
    public delegate QTypedObject CreateDelegate();
    /// <summary>
    /// Performs a dynamic call on a QTypedObject using a given method name.
    /// </summary>
    /// <param name="ce"> Computation engine. </param>
    /// <param name="obj"> Target object. </param>
    /// <param name="methodName"> Method name and parameter types separated with whitespaces (no parenthesis). </param>
    /// <param name="args"> List of arguments. </param>
    /// <returns> True on success. </returns>
    public delegate bool DynamicCallDelegate(IComputationEngine ce, object obj, string methodName, params QValue[] args);
    /// <summary>
    /// Performs a call on a method with a given set of arguments.
    /// </summary>
    /// <param name="ce"> Computation engine. </param>
    /// <param name="obj"> Target object. </param>
    /// <param name="args"> List of arguments. </param>
    public delegate void MethodCallDelegate(IComputationEngine ce, object obj, params QValue[] args);
    /// <summary>
    /// The getter and setter take the target as object, so one delegate type serves any
    /// QTypedObject field.
    /// </summary>
    public delegate QValue FieldGetDelegate(IComputationEngine ce, object obj);
    public delegate void FieldSetDelegate(IComputationEngine ce, object obj, QValue value);
    /// <summary>
    /// Returns the raw (native) representation of QValue inside QTypedObject.
    /// </summary>
    /// <param name="obj">Target QTypedObject.</param>
    /// <returns></returns>
    public delegate object GetRawDelegate(QTypedObject obj);
    /// <summary>
    /// Counterpart of GetRawDelegate; value is the native representation to store.
    /// </summary>
    public delegate void SetRawDelegate(QTypedObject obj, object value);
}
