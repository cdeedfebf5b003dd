using Quasar.Computations.Math;

namespace Quasar.Computations
{
    /// <summary>
    /// Function which returns a value based on two arguments. 
    /// </summary>
    public delegate QValue function_2args(QValue a, QValue b);
}
