/*
 * Describes the thread_block class for use inside GPU kernels. Each property and method maps
 * through CuGen to a named device routine, and its body throws when it runs elsewhere. partition
 * returns another ThreadBlock, so the same operations apply to a sub-block. The shuffle methods
 * take their result type from their first argument through TypeInference.
 */
using Quasar.Compiler.Backends.CUDA;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.ComponentModel;

namespace Quasar.Compiler
{
    [ClassVisible("thread_block")]
    [Category("Parallel Programming")]
    [Description("Provides fine-grained access to thread groups to support inter-thread communication in GPU kernels." +
        "The class closely follows the CUDA cooperating theading model.")]
    public class ThreadBlock : QObject
    {
        public ThreadBlock()
        {
            
        }

        /// <summary>
        /// This shared exception is thrown by every getter, setter and method in the class.
        /// </summary>
        private static ApplicationException DontCallMe()
        {
            return new ApplicationException("This functionality is only available within kernel/device functions.");
        }

        /// <summary>
        /// castGetValueToInt is set on thread_idx and size, the two members that map to thread_rank
        /// and size.
        /// </summary>
        [MemberVisible]
        [CuGen("thread_rank", castGetValueToInt=true)]
        [Description("Indicates the index of the current thread within the thread block")]
        public int thread_idx
        {
            get { throw DontCallMe(); }
            set { throw DontCallMe(); }
        }
        
        [MemberVisible]
        [CuGen("size", castGetValueToInt=true)]
        [Description("Indicates the size of the thread block")]
        public int size
        {
            get { throw DontCallMe(); }
            set { throw DontCallMe(); }
        }

        /// <summary>
        /// This member has no CuGen attribute, unlike the others in the class.
        /// </summary>
        [MemberVisible]
        [Description("Indicates the mask of the threads that are currently active")]
        public int active_mask
        {
            get { throw DontCallMe(); }
            set { throw DontCallMe(); }
        }

        [MemberVisible]
        [CuGen("sync")]
        [Description("Synchronizes all threads within the thread block")]
        public void sync()
        { throw DontCallMe(); }

        /// <summary>
        /// Maps to tiled_partition; size gives the size of the sub-block.
        /// </summary>
        [MemberVisible]
        [CuGen("tiled_partition")]
        [Description("Allows partitioning a thread block into smaller blocks")]
        public ThreadBlock partition(int size)
        { throw DontCallMe(); }

        /// <summary>
        /// arg1vecX is set on each of the four shuffles. shfl_speculator gives the result the type
        /// of var, so the float in the signature does not fix the result type.
        /// </summary>
        [MemberVisible]
        [CuGen("shfl", arg1vecX=true)]
        [ReturnValue(typeof(TypeInference), "shfl_speculator")]
        [Description("Direct copy from another thread")]
        public float shfl(float var, int src_thread_idx)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("shfl_up", arg1vecX = true)]
        [ReturnValue(typeof(TypeInference), "shfl_speculator")]
        [Description("Direct copy from another thread, with index specified relatively")]
        public float shfl_up(float var, int delta)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("shfl_down", arg1vecX = true)]
        [ReturnValue(typeof(TypeInference), "shfl_speculator")]
        [Description("Direct copy from another thread, with index specified relatively")]
        public float shfl_down(float var, int delta)
        { throw DontCallMe(); }

        /// <summary>
        /// mask is combined by XOR with the current thread index to choose the source thread.
        /// </summary>
        [MemberVisible]
        [CuGen("shfl_xor", arg1vecX = true)]
        [ReturnValue(typeof(TypeInference), "shfl_speculator")]
        [Description("Direct copy from another thread, with index specified by a XOR relative to the current thread index")]
        public float shfl_xor(float var, int mask)
        { throw DontCallMe(); }

        /// <summary>
        /// all, any and ballot take an int predicate and return an int, which is zero or non-zero
        /// for all and any and a bit mask for ballot.
        /// </summary>
        [MemberVisible]
        [CuGen("all")]
        [Description("Returns true if the predicate for *all threads* within the thread block evaluates to non-zero")]
        public int all(int predicate)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("any")]
        [Description("Returns true if the predicate for *any thread* within the thread block evaluates to non-zero")]
        public int any(int predicate)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("ballot")]
        [Description("Evaluates the predicate for all threads within the thread block and returns a mask where every bit corresponds to one " +
            "predicate from one thread")]
        public int ballot(int predicate)
        { throw DontCallMe(); }

        /// <summary>
        /// match_any and match_all compare an int value across threads and return int masks.
        /// </summary>
        [MemberVisible]
        [CuGen("match_any")]
        [Description("Returns a mask of all threads that have the same value")]
        public int match_any(int value)
        { throw DontCallMe(); }

        [MemberVisible]
        [CuGen("match_all")]
        [Description("Returns a mask only if all threads that share the same value, otherwise returns 0.")]
        public int match_all(int value)
        { throw DontCallMe(); }

        class TypeInference
        {
            /// <summary>
            /// args[0] is the var argument of the shuffle call, so a vector argument gives a vector
            /// result type.
            /// </summary>
            public static QTypeInfo shfl_speculator(ITypeInferenceCallback cb, QValue[] args)
            {
                return ExpressionCompiler.TypeInfoFromValue(args[0]);
            }
        }
    }
}
