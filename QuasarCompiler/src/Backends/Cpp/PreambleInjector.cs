namespace Quasar.Compiler.Backends.Cpp
{
    /// <summary>
    /// The values that a preamble injected into the generated C++ code defines for the type
    /// arguments of generic functions (one "name_function" variable per type argument). A generic
    /// function can be translated only when these values are evaluated at run time, i.e. when the
    /// first of them is a dynamic type argument evaluator.
    /// </summary>
    internal static class PreambleInjector
    {
        /// <summary>
        /// Set by the code that injects the preamble; null while no preamble is injected.
        /// </summary>
        public static object[] globalTypeArgsValues;
    }
}
