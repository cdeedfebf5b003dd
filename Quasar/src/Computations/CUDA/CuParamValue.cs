/*
 * Holds a value together with an alignment and a MappedParamTypes tag, in a struct whose readonly
 * fields are set only by its constructor.
 */
using GASS.CUDA.Types;
namespace Quasar.Computations.CUDA
{
    public struct CuParamValue
    {
        public readonly object value;
        public readonly int align;
        public readonly MappedParamTypes mappedParamType;

        
        public CuParamValue(object value, int align, MappedParamTypes mappedParamType)
        {
            this.value = value;
            this.align = align;
            this.mappedParamType = mappedParamType;
        }
    }
}
