namespace Quasar.Compiler
{
    /// <summary>
    /// Information message type.
    /// </summary>
    public enum InformationMsgTypes
    {
        /// <summary>
        /// Debug message.
        /// </summary>
        [ErrCode("debug", InformationLevel.Intermediate,"Debugging")]
        Debug = 0,
        /// <summary>
        /// Kernel function generated.
        /// </summary>
        [ErrCode("kernel-function-gen", InformationLevel.Intermediate, "Kernel function generated")]
        KernelFunctionGenerated,
        /// <summary>
        /// WhereClause was optimized.
        /// </summary>
        [ErrCode("where-clause-optimized", InformationLevel.Intermediate, "Reduction where clause was optimized")]
        WhereClauseOptimized,
        /// <summary>
        /// Evidence was provided.
        /// </summary>
        [ErrCode("evidence-provided", InformationLevel.Intermediate,"Logic evidence was provided")]
        EvidenceProvided,
        /// <summary>
        /// No parallelization of arbitrary loops.
        /// </summary>
        [ErrCode("parallelization-infeasible", InformationLevel.Novice, "Loop parallelization infeasible")]
        ParallelizationInfeasible,
        /// <summary>
        /// No serialization of for/while loops.
        /// </summary>
        [ErrCode("serialization-infeasible", InformationLevel.Novice, "Loop serialization infeasible")]
        SerializationInfeasible,
        /// <summary>
        /// Shared memory size.
        /// </summary>
        [ErrCode("shared-mem-size", InformationLevel.Intermediate,"Shared memory size")]
        SharedMemSize,
        /// <summary>
        /// BlockSize has no doc comment but follows the same pattern as the entries above it.
        /// </summary>
        [ErrCode("block-size", InformationLevel.Intermediate, "GPU block size")]
        BlockSize,

        /// <summary>
        /// Count is not a message; it equals the number of message types and can size tables
        /// indexed by this enum.
        /// </summary>
        Count
    }

    /// <summary>
    /// Information level.
    /// </summary>
    public enum InformationLevel
    {
        /// <summary>
        /// Show only essential messages.
        /// </summary>
        Novice = 0,
        /// <summary>
        /// Show intermediate information.
        /// </summary>
        Intermediate = 1,
        /// <summary>
        /// Show all possible messages.
        /// </summary>
        Guru = 2,
        /// <summary>
        /// No preset level: messages chosen one by one.
        /// </summary>
        Custom = 3
    }

    /// <summary>
    /// Error type.
    /// </summary>
    public enum ErrorTypes
    {
        /// <summary>
        /// The code string is the name under which the error is reported. These codes carry no
        /// level or caption.
        /// </summary>
        [ErrCode("unspecified-error")]
        UnspecifiedError = 0,
        [ErrCode("index-out-of-bounds")]
        IndexOutOfBounds,
        [ErrCode("invalid-access-modifier")]
        InvalidAccessModifiers,
        [ErrCode("cppfrontend-error")]
        CppFrontendError,
        [ErrCode("caught-exception")]
        CaughtException,
        [ErrCode("undefined-function")]
        UndefinedFunction,
        [ErrCode("backend-error")]
        BackendCompilationError,
        [ErrCode("edit-and-continue")]
        EditAndContinue,
        [ErrCode("shared-mem")]
        SharedMemory
    }
}
#pragma warning restore 675
