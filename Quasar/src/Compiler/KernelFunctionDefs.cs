using Quasar.Computations;
using Quasar.Utils;

namespace Quasar.Compiler
{
    /// <summary>
    /// Names of implicit kernel arguments filled in by the runtime, not by the caller.
    /// </summary>
    public static class KernelFunctionDefs {
        /// <summary>
        /// Index argument: <c>double pos[3]</c>
        /// </summary>
        public const string POSITION_ARGUMENT = "pos";

        /// <summary>
        /// Dimension of thread block; argument: <c>ulong blkdim[3]</c>
        /// </summary>
        public const string BLOCKDIM_ARGUMENT = "blkdim";

        /// <summary>
        /// Position of thread block within block grid; 
        /// argument <c>ulong blkpos[3]</c>
        /// </summary>
        public const string BLOCKPOS_ARGUMENT = "blkpos";

        /// <summary>
        /// One-dimensional index of thread block within block grid; 
        /// argument <c>blkidx</c>
        /// </summary>
        public const string BLOCKIDX_ARGUMENT = "blkidx";

        /// <summary>
        /// Size of block grid (in blocks); 
        /// argument <c>blkcnt</c>
        /// </summary>
        public const string BLOCKCNT_ARGUMENT = "blkcnt";

        /// <summary>
        /// Tensor processing warp is passed in via called object.
        /// </summary>
        public const string TENSORCORE_ARGUMENT = "tc";

        /// <summary>
        /// CUDA warp size; argument <c>ulong warpsize</c>
        /// </summary>
        public const string WARPSIZE_ARGUMENT = "warpsize";

        /// <summary>
        /// Returns an opaque CUDA object with all active threads;
        /// argument <c>_coalesced_thread_group coalesced_threads</c>
        /// </summary>
        public const string COALESCED_THREADS = "coalesced_threads";

        /// <summary>
        /// Returns an opaque CUDA object of the thread block;
        /// argument <c>_thread_block this_thread_block</c>
        /// </summary>
        public const string THIS_THREAD_BLOCK = "this_thread_block";

        /// <summary>
        /// Returns an opaque CUDA object of the grid;
        /// argument <c>_grid_group this_grid</c>
        /// </summary>
        public const string THIS_GRID = "this_grid";

        /// <summary>
        /// Returns an opaque CUDA object of the multi-grid (i.e. all devices);
        /// argument <c>_multi_grid this_multi_grid</c>
        /// </summary>
        public const string THIS_MULTI_GRID = "this_multi_grid";

        /// <summary>
        /// Type name of thread_block datatype.
        /// </summary>
        public const string THREADBLOCK_TYPENAME = "thread_block";

        /// <summary>
        /// Type name of tensor_core datatype.
        /// </summary>
        public const string TENSORCORE_TYPENAME = "tensor_core";

        /// <summary>
        /// Type name of tensor_fragment datatype.
        /// </summary>
        public const string TENSORCOREFRAGMENT_TYPENAME = "tensor_fragment";

        /// <summary>
        /// Name of kernel function (should have global return type).
        /// </summary>
        public const string STRING_KERNEL_FUNCTION = "__kernel__";

        /// <summary>
        /// Name of device function (may be used in kernel).
        /// </summary>
        public const string STRING_DEVICE_FUNCTION = "__device__";

        /// <summary>
        /// Name of host function.
        /// </summary>
        public const string STRING_HOST_FUNCTION = "__host__";

        /// <summary>
        /// Suffix for predecessor/successor functions (<c>foo(a, __prime)</c>).
        /// </summary>
        public const string PRIME_SUFFIX = "__prime";

        /// <summary>
        /// Maximum number of parameters in parallel.do command.
        /// </summary>
        public const int MAX_PARALLELDO_ARGS = 256;


        /// <summary>
        /// Determines whether the argument declaration denotes a special function argument like position/blockDim.
        /// </summary>
        public static bool IsSpecialArg(ArgumentDecl a) {
            return IsSpecialArg(a.name);
        }

        public static bool IsNotSpecialArg(ArgumentDecl a) {
            return !IsSpecialArg(a.name);
        }

        /// <summary>
        /// Determines whether the argument declaration denotes a special function argument like position/blockDim.
        /// </summary>
        public static bool IsSpecialArg(string name) {
            // Every special argument name must appear here; a name left out would be treated as an
            // ordinary argument that the caller has to pass.
            return name == POSITION_ARGUMENT || name == BLOCKPOS_ARGUMENT ||
                name == BLOCKIDX_ARGUMENT || name == BLOCKDIM_ARGUMENT ||
                name == BLOCKCNT_ARGUMENT || name == WARPSIZE_ARGUMENT ||
                name == COALESCED_THREADS || name == THIS_THREAD_BLOCK ||
                name == TENSORCORE_ARGUMENT || name == THIS_GRID ||
                name == THIS_MULTI_GRID;
        }

        /// <summary>
        /// Determines whether the argument declaration denotes a cooperative threading parameter.
        /// </summary>
        public static bool IsCooperativeThreadingParam(ArgumentDecl arg) {
            return IsCooperativeThreadingParam(arg.name);
        }

        /// <summary>
        /// Determines whether the argument declaration denotes a cooperative threading parameter.
        /// </summary>
        public static bool IsCooperativeThreadingParam(string name) {
            // This is a subset of the special arguments: the names that stand for opaque
            // cooperative-group objects.
            return name == COALESCED_THREADS ||
                name == THIS_THREAD_BLOCK ||
                name == THIS_GRID ||
                name == THIS_MULTI_GRID;
        }
    }
}
