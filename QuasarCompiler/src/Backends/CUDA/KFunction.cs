using System;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// A built-in function of the kernel code generators: its name, qualified with the namespace of
    /// the back-end, the generator that emits the code of a call and returns the result references,
    /// and optionally the function that describes the output parameters of a call before any code
    /// is emitted.
    /// </summary>
    internal sealed class KFunction
    {
        public readonly string name;
        private readonly Func<KRef[], KRef[]> generator;
        private readonly Func<KRef[], ArgDescriptor> descriptor;

        public KFunction(string name, Func<KRef[], KRef[]> generator, Func<KRef[], ArgDescriptor> descriptor)
        {
            this.name = name;
            this.generator = generator;
            this.descriptor = descriptor;
        }

        /// <summary>
        /// The function under another (qualified) name.
        /// </summary>
        public KFunction(string name, KFunction function)
            : this(name, function.generator, function.descriptor)
        {
        }

        /// <summary>
        /// Emits the code of a call with the given argument references.
        /// </summary>
        public KRef[] Emit(KRef[] args)
        {
            if (generator == null)
                throw new InvalidOperationException(string.Format("{0}: no code generator for this function!", name));
            return generator(args);
        }

        /// <summary>
        /// The arguments of a call and the references of its output parameters.
        /// </summary>
        public sealed class ArgDescriptor
        {
            public KRef[] args;
            public KRef[] outParameters;

            /// <summary>
            /// Describes a call that has no output parameters.
            /// </summary>
            public static readonly Func<KRef[], ArgDescriptor> NoOutParams = args => new ArgDescriptor { args = args, outParameters = new KRef[0] };
        }
    }
}
