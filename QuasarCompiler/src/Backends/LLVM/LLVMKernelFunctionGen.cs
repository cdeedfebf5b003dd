namespace Quasar.Compiler.Backends.LLVM
{
    using System;
    using System.Collections.Generic;
    using static Quasar.Compiler.Utils;
    using Quasar.Computations;
    using static Quasar.Computations.CoreUtils;
    using Quasar.TypeSystem;
    using static global::LLVM.Generated.Core;
    
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        private System.IO.TextWriter stdOut;

        private CompiledProgram program;

        private CompilerSettings compilerSettings;

        private LLVMTarget target;

        private GenericCSubTargets subTarget;

        private ILLCodeGenerator gen;

        private ValueRef kernel_ref;

        // the name of 'closure' argument (where all global vars are stored)

        private LLVMArgumentDecl closureArg;

        private TypedObjectInfo closureTypeInfo;

        // The name of context argument 
        private string context_name;

        // function name
        private string function_name;

        // local address space of function
        private int local_address;

        // lines of code used by function
        private LineNumberRange debugLineNumber;

        // function uses shared memory arrays?
        private bool useSharedMem;

        // function uses dynamicly inited shared memory
        private bool useDynamicMem;

        // function uses synchronization points?
        private bool useSynchronization;

        // function complexity estimator
        private int functionComplexity;

        // flags
        private LLVMKernelFlags kernelFlags;

        // dimensions
        private int kernelDims;

        // are errors expected in this function (when out-of-bound checks, etc. are enabled)
        private bool checkErrors;

        // offset for shared memory usage (dynamic offset)
        private ValueRef sharedMemOffset;

        // temporary closure
        private ValueRef tempClosure;

        private FunctionDescriptor function_descriptor;

        /// <summary>
        /// The dictionary is readonly, so one instance is shared for the generator's lifetime and
        /// entries build up across kernels.
        /// </summary>
        private readonly Dictionary<QFunctionKey, LLVMFunctionDescriptor> functions;

        /// <summary>
        /// Keyed by function type info so that equal function types map to a single pointer
        /// TypeRef.
        /// </summary>
        private readonly Dictionary<FunctionTypeInfo, TypeRef> functionPointerTypes;

        /// <summary>
        /// Keyed by name, so two local functions with the same name share one entry.
        /// </summary>
        private readonly Dictionary<string, FunctionDescriptor> localFunctions;

        /// <summary>
        /// These switches are compile-time constants, so any branch that tests them is fixed when
        /// this class is built rather than at run time.
        /// </summary>
        private const bool support_vector_cast = false;

        private const bool vectorize_when_possible = true;

        private const bool struct_vecX_use_trampoline = true;

        private bool performOutOfBoundsChecks;

        // number of statements in a function
        private int num_statements;

        /// <summary>
        /// The error type and its value are kept together in the next field.
        /// </summary>
        private TypeRef error_Type;

        private ValueRef error_Ptr;

        /// <summary>
        /// The pmalloc type and its value are kept together in the next field.
        /// </summary>
        private TypeRef pmalloc_Type;

        private ValueRef pmalloc_Ptr;

        /// <summary>
        /// Complexity weights are ordered from cheapest to most expensive: a synchronization point
        /// weighs ten times a branch, and an indirect call weighs one more than a direct call.
        /// </summary>
        protected const int COMPLEXITY_BRANCHES = 1;

        protected const int COMPLEXITY_TEN_STATEMENTS = 2;

        protected const int COMPLEXITY_DYNAMIC_MEMORY = 3;

        protected const int COMPLEXITY_FIXED_SIZED_MATRICES = 2;

        protected const int COMPLEXITY_JUMP_BACK = 8;

        protected const int COMPLEXITY_DIRECT_CALL = 8;

        protected const int COMPLEXITY_INDIRECT_CALL = 9;

        protected const int COMPLEXITY_SYNCHRONIZATION = 10;

        private int counter;
    }
}
