using Quasar.Computations.Math;

namespace Quasar.Computations
{
    /// <summary>
    /// Function which returns a value without arguments. 
    /// </summary>
    public delegate QValue function_0args();
}
