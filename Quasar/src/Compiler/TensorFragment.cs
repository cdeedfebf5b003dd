/*
 * Describes the tensor_fragment type that TensorCore's alloc methods return. Each member carries
 * CuGen attributes that route it to CuTensorCoreGen. Its bodies throw, so loading, storing,
 * setting and multiply-accumulate exist only as generated device code.
 */
using Quasar.Compiler.Backends.CUDA;
using Quasar.Computations;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Quasar.Compiler
{
    [ClassVisible("tensor_fragment")]
    [Category("Parallel Programming")]
    [Description("Tensor fragment class.")]
    public class TensorFragment : QObject
    {
        public TensorFragment()
        {

        }

        /// <summary>
        /// The one exception thrown by every member of this class outside kernel code.
        /// </summary>
        private static ApplicationException DontCallMe()
        {
            return new ApplicationException("This functionality is only available within kernel/device functions.");
        }

        [MemberVisible]
        [CuGen("set", CuGenclass = "CuTensorCoreGen")]
        [Description("Sets the value of a tensor fragment")]
        [SuppressMessage("Microsoft.Naming", "CA1725")]
        public void set(float value)
        { throw DontCallMe(); }

        /// <summary>
        /// Takes the source matrix plus a row slice and a column slice that select the block to
        /// load.
        /// </summary>
        [MemberVisible]
        [CuGen("load_matrix", CuGenclass = "CuTensorCoreGen")]
        [Description("Loads a tensor fragment synchronously from memory")]
        public void load_matrix(QValue matrix, QValue rowSlice, QValue colSlice)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("store_matrix", CuGenclass = "CuTensorCoreGen")]
        [Description("Stores a matrix synchronously")]
        public void store_matrix(QValue matrix, QValue rowSlice, QValue colSlice, String order)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("multiply_accumulate_matrix", CuGenclass = "CuTensorCoreGen")]
        [Description("Multiplies and accumulates a matrix synchronously")]
        public void multiply_accumulate_matrix(TensorFragment accumIn, TensorFragment A, TensorFragment B)
        { throw DontCallMe(); }

    }
}
