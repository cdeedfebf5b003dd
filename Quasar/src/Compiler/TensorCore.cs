/*
 * Describes the tensor_core class that Quasar programs can see. Attributes on each member set its
 * visibility and name the CUDA generator routine that emits it. Each method body throws, so a call
 * only has effect where the generator replaces it. ReturnValue routes the result types of
 * alloc_vec and alloc_mat to the nested TypeInference methods.
 */
using Quasar.Compiler.Backends.CUDA;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Quasar.Compiler
{
    [ClassVisible("tensor_core")]
    [Category("Parallel Programming")]
    [Description("Provides CUDA 9 tensor core support.")]
    public class TensorCore : QObject
    {
        public TensorCore()
        {

        }

        /// <summary>
        /// Builds the exception that every member throws when it runs directly on the host.
        /// </summary>
        private static ApplicationException DontCallMe()
        {
            return new ApplicationException("This functionality is only available within kernel/device functions.");
        }

        [MemberVisible]
        [CuGen("alloc", CuGenclass = "CuTensorCoreGen")]
        [Description("Allocates a tensor fragment")]
        [SuppressMessage("Microsoft.Naming", "CA1707")]
        public TensorFragment alloc<Use, m, n, k, T, Layout>(String tensorType, int M, int N, int K, QValue type, String order)
        { throw DontCallMe(); }

        [MemberVisible]
        [ReturnValue(typeof(TypeInference), "alloc_vec_type")]
        [CuGen("alloc_vec", CuGenclass = "CuTensorCoreGen")]
        [Description("Allocates a tensor fragment")]
        [SuppressMessage("Microsoft.Naming", "CA1707")]
        public TensorFragment alloc_vec<Use, m, n, k, T, Layout>(String tensorType, int M, int N, int K, QValue type, String order, int dim)
        { throw DontCallMe(); }

        [MemberVisible]
        [ReturnValue(typeof(TypeInference), "alloc_mat_type")]
        [CuGen("alloc_mat", CuGenclass = "CuTensorCoreGen")]
        [Description("Allocates a tensor fragment")]
        [SuppressMessage("Microsoft.Naming", "CA1707")]
        public TensorFragment alloc_mat<Use, m, n, k, T, Layout>(String tensorType, int M, int N, int K, QValue type, String order, int dim1, int dim2)
        { throw DontCallMe(); }

        class TypeInference
        {
            /// <summary>
            /// Ignores cb and args, so the result is always a vector of TensorFragment whatever dim
            /// is passed.
            /// </summary>
            public static QTypeInfo alloc_vec_type(ITypeInferenceCallback cb, QValue[] args)
            {
                QTypeInfo info = ExternalInterface.TranslateType(null, typeof(TensorFragment));
                QTypeInfo ret = QTypeInfo.VectorOf(info);
                // Marks the returned type with the unchecked access modifier.
                ret.access_modifier = AccessModifiers.@unchecked;
                return ret;
            }


            /// <summary>
            /// Follows the same steps as alloc_vec_type but wraps the fragment type in a matrix,
            /// again without reading the arguments.
            /// </summary>
            public static QTypeInfo alloc_mat_type(ITypeInferenceCallback cb, QValue[] args)
            {
                QTypeInfo info = ExternalInterface.TranslateType(null, typeof(TensorFragment));
                QTypeInfo ret = QTypeInfo.MatrixOf(info);
                ret.access_modifier = AccessModifiers.@unchecked;
                return ret;
            }
        }
    }
}
