namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Code generation for the tensor core types of kernel functions (tensor_core and
    /// tensor_fragment), which the C++/CUDA runtime provides in namespace quasar.
    /// </summary>
    internal static class CuTensorCoreGen
    {
        /// <summary>
        /// The C++ type of a tensor core object or fragment, e.g. quasar::tensor_core (the type of
        /// the special kernel argument tc).
        /// </summary>
        public static string TranslateTypeName(KRef type)
        {
            return "quasar::" + type.typed_object_def.name;
        }
    }
}
