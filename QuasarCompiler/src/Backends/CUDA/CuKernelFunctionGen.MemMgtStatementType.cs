namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        /// <summary>
        /// The reference counting operation of a memory management statement.
        /// </summary>
        public enum MemMgtStatementType
        {
            /// <summary>
            /// Increments the reference count of the object.
            /// </summary>
            Addref,

            /// <summary>
            /// Decrements the reference count of the object.
            /// </summary>
            Release
        }
    }
}
