using Quasar.Computations.Math;

namespace Quasar.Computations
{
    /// <summary>
    /// Function which returns a value based on three arguments. 
    /// </summary>
    public delegate QValue function_3args(QValue a, QValue b, QValue c);
}
