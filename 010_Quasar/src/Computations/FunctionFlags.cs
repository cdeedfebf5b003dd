using System;

namespace Quasar.Computations 
{
    /// <summary>
    /// Bit flags. Bit 16384 (Virtual) is out of order, between Bivariate and KernelWrapper.
    /// </summary>
    [System.Flags]
	public enum FunctionFlags : int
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
        NotSpecializable = int.MinValue, /// no specializations of the function may be generated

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
