using Quasar.Computations.Math;

namespace Quasar.Computations
{
    /// <summary>
    /// Function which returns a value based on one argument. 
    /// </summary>
    public delegate QValue function_1arg(QValue a);
}
