namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen
    {
        private BuiltinConversionGen builtinConversions;

        /// <summary>
        /// The generators of complex, cast, abs, copy, real, imag and angle, created on first use.
        /// </summary>
        private BuiltinConversionGen BuiltinConversions
        {
            get { return builtinConversions ?? (builtinConversions = new BuiltinConversionGen(this)); }
        }

        private KRef[] EmitComplexFunction(KRef[] args) { return BuiltinConversions.complex(args); }
        private KRef[] EmitCastFunction(KRef[] args) { return BuiltinConversions.cast(args); }
        private KRef[] EmitAbsFunction(KRef[] args) { return BuiltinConversions.abs(args); }
        private KRef[] EmitCopyFunction(KRef[] args) { return BuiltinConversions.copy(args); }
        private KRef[] EmitRealFunction(KRef[] args) { return BuiltinConversions.real(args); }
        private KRef[] EmitImagFunction(KRef[] args) { return BuiltinConversions.imag(args); }
        private KRef[] EmitAngleFunction(KRef[] args) { return BuiltinConversions.angle(args); }

        /// <summary>
        /// Code generators of built-in functions (complex, cast, abs, copy, real, imag, angle)
        /// that emit their code through the kernel function generator they belong to.
        /// </summary>
        private sealed partial class BuiltinConversionGen
        {
            /// <summary>
            /// The kernel function generator that the code is emitted into.
            /// </summary>
            private readonly CuKernelFunctionGen generator;

            internal BuiltinConversionGen(CuKernelFunctionGen generator)
            {
                this.generator = generator;
            }
        }
    }
}
