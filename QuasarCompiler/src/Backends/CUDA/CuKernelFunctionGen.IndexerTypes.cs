namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        /// <summary>
        /// The kind of access generated for an element of a short vector.
        /// </summary>
        public enum IndexerTypes
        {
            /// <summary>
            /// Reads the element.
            /// </summary>
            Get,

            /// <summary>
            /// Takes a reference to the element.
            /// </summary>
            Ref,

            /// <summary>
            /// Writes a value to the element.
            /// </summary>
            Set
        }
    }
}
