/*
 * Numbers each kind of runtime value: scalars, integers of each width, vectors, matrices, cubes,
 * their complex forms, strings, objects and methods.
 */
namespace Quasar
{
    public enum DataTypes : int
    {

        TYPE_VOID = 0,
        TYPE_SCALAR = 1,
        TYPE_COMPLEXSCALAR = 2,
        TYPE_INT = 3,
        TYPE_VEC = 4,
        TYPE_MAT = 5,
        TYPE_CUBE = 6,
        TYPE_CVEC = 7,
        TYPE_CMAT = 8,
        TYPE_CCUBE = 9,
        TYPE_STRING = 10,
        TYPE_TYPEINFO = 11,
        TYPE_LAMBDAEXPR = 12,

        TYPE_INT8 = 13,
        TYPE_INT16 = 14,
        TYPE_INT64 = 15,
        TYPE_UINT8 = 16,
        TYPE_UINT16 = 17,
        TYPE_UINT32 = 18,
        TYPE_UINT64 = 19,


        TYPE_TYPEDOBJECT = 20,
        TYPE_UNTYPEDOBJECT = 21,
        TYPE_NCUBE = 22,
        TYPE_NCCUBE = 23,
        TYPE_HALFSCALAR = 24,
        TYPE_SINGLESCALAR = 25,
        TYPE_DOUBLESCALAR = 26,
        TYPE_HALFCOMPLEXSCALAR = 27,
        TYPE_SINGLECOMPLEXSCALAR = 28,
        TYPE_DOUBLECOMPLEXSCALAR = 29,


        TYPE_METHOD = 30,
        TYPE_NAMEDPARAM = 31,
        /// <summary>
        /// TYPE_COUNT equals the member count: values 0 through 31 are contiguous, so 32 can size a
        /// table indexed by the type.
        /// </summary>
        TYPE_COUNT = 32
    }


} // namespace
