using Quasar.Computations.Math;

namespace Quasar.Computations
{
    /// <summary>
    /// Function which returns a value based on N arguments. 
    /// </summary>
    public delegate QValue function_varargs(params QValue[] args);
}
