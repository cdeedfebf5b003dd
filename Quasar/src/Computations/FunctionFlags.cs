using System;

namespace Quasar.Computations 
{
    /// <summary>
    /// Bit flags. Bit 16384 (Virtual) is out of order, between Bivariate and KernelWrapper.
    /// </summary>
    [System.Flags]
	public enum FunctionFlags : long
	{
		None=0,
        Concealed=1,
        UseSharedMemory=2,
        UseSynchronization=4,
        UseDynamicMemory=8,
        VariadicArguments=16,
        BuiltinFunction=32,
        CheckError=64,
        GenericFunction=128,
        RequiresSpecialization = 256,
        NoGeneralization = 512,
        RecursiveLambda = 1024,
        Parallelizable = 2048,
        Univariate = 4096,
        /// <summary>
        /// The '///' text after each member is an ordinary line comment because it follows code on
        /// the same line.
        /// </summary>
        Bivariate = 8192, 				/// this function used CUDA blockIdx.x and blockIdx.y
        KernelWrapper = 32768,			/// this function should be wrapped inside a kernel instead of calling it directly
        StubOnly = 65536,				/// creates no Quillc function. Just used for exposing the interface for use by Quasar and for tracking the code lines for breakpoints
        UseFunctionPointers = 131072,	/// this function needs function pointers for its operation
        Lambda = 262144,  				/// this function is a lambda expression (inline function)
        AutoInline = 524288,				/// This function will be inlined, or tried to be inlined during the specialization stage (depending on its function body).
        NoPrimeFunction = 1048576,		/// No parallel execution of this function for scalar inputs.
        UseCTGridSynchronization = 2097152, /// CLUSTER BARRIER for thread block clusters and entire grid.
        UseCTMultiGridSynchronization = 4194304, /// Grid-wide barrier (for Thread Block Clusters only).
        UseRegularGridSynchronization = 8388608, /// Regular grid-wide barrier (for Thread Blocks only).
        NumBlocksPowOfTwo = 16777216,   /// Ensures that the computed number of bloks is a power of two.
        NoInlining = 33554432,
        RowVectorKernel = 67108864,     /// the kernel iterates along the second dimension: a row vector is laid out along it
        ColVectorKernel = 134217728,    /// the kernel iterates along the first dimension: a column vector is laid out along it
        RunOnHost = 268435456,          /// the function always runs on the host, also when debugging
        Native = 536870912,             /// the function is implemented in native code
        Virtual = 16384,                /// the function is dynamic (virtual, overridable): calls are dispatched at run time
        Specialized = 1073741824,       /// the function is a specialization of a generic function
        NotSpecializable = 0x80000000L, /// no specializations of the function may be generated
        Unsafe = 1L << 32,              /// the function is marked unsafe (carried over to its specializations)
        TargetSpecificKernel = 1L << 33, /// the kernel is generated for one target only (carried over to its specializations)
        MakeClosure = 1L << 34,         /// the function captures non-static closure variables and is turned into a closure
        IS_STATIC = 1L << 35,           /// the function is a static member function
        CalledFromGPU = 1L << 36,       /// the device function is called from GPU code
        CalledFromCPU = 1L << 37,       /// the device function is called from CPU code
        KernelExecBlock = 1L << 38,     /// the function is executed per thread block of a kernel launch
        KernelExecGrid = 1L << 39,      /// the function is executed per grid of a kernel launch
        Optional = 1L << 40,            /// the function is optional: it is not inlined automatically
        OperatorOverload = 1L << 41,    /// the function overloads an operator
        ApplyReductions = 1L << 42,     /// reductions are applied to the function value
        ForceSeparateSignature = 1L << 43, /// the function always gets its own specialized signature
        IGNORE_REDEFINITION = 1L << 44, /// a redefinition of the function is accepted without check
        OVERLOADABLE = 1L << 45,        /// the function may be overloaded: each definition gets a unique name
        IsEvaluating = 1L << 46,        /// the function body is being inferred (stops recursive re-entry)

        /// <summary>
        /// Any of the compile-time flags.
        /// </summary>
        CompileTimeAttributes = UseSharedMemory | UseSynchronization | UseDynamicMemory | CheckError | Univariate | Bivariate |
            UseFunctionPointers | NoPrimeFunction | UseCTGridSynchronization | UseCTMultiGridSynchronization |
            UseRegularGridSynchronization | NumBlocksPowOfTwo

    }

    /// <summary>
    /// Debugging options for function execution.
    /// </summary>
    [System.Flags]
    public enum FunctionDebuggingFlags : int
	{
        None = 0,
        /// <summary>
        /// Performs the construction of the GPU kernel, sets the arguments, but performs no launch.
        /// </summary>
        RunInterpreted = 1
    }
} // namespace
