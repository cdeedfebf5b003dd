namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        /// <summary>
        /// How the memory of a matrix allocated inside a kernel is obtained and initialized.
        /// </summary>
        protected enum AllocationTypes
        {
            Zeros,
            Ones,
            ComplexZeros,

            /// <summary>
            /// Shared memory of the thread block, not initialized.
            /// </summary>
            SharedMemory,

            /// <summary>
            /// Shared memory of the thread block, set to zero.
            /// </summary>
            SharedMemoryZeros,

            Unitialized,
            ComplexUninitialized
        }
    }
}
