using System;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Helpers of the kernel code generators: array growth, and the entries of the tables of
    /// built-in functions (a name with its code generator and/or its output description).
    /// </summary>
    internal static class Extensions
    {
        public static void Resize<T>(ref T[] array, int newSize)
        {
            Array.Resize(ref array, newSize);
        }

        public static void Add(this SortedListEx<string, KFunction> functions, string name, Func<KRef[], KRef[]> generator)
        {
            functions.Add(name, new KFunction(name, generator, null));
        }

        public static void Add(this SortedListEx<string, KFunction> functions, string name, Func<KRef[], KFunction.ArgDescriptor> descriptor)
        {
            functions.Add(name, new KFunction(name, null, descriptor));
        }

        public static void Add(this SortedListEx<string, KFunction> functions, string name, Func<KRef[], KRef[]> generator, Func<KRef[], KFunction.ArgDescriptor> descriptor)
        {
            functions.Add(name, new KFunction(name, generator, descriptor));
        }
    }
}
