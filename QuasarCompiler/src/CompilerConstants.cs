/*
 * Compiler-wide option enums: reduction safety, run flags, transform log detail, runtime target,
 * function-pointer policy, reduction access pattern and vector alignment. Three message catalogues
 * follow: optimization messages, warnings and performance hints. Most catalogue members carry an
 * ErrCode attribute giving a hyphenated code, an InformationLevel and a short description. The
 * trailing Count members give each catalogue's size.
 */
using System;
using System.Reflection;

namespace Quasar.Compiler
{
    /// <summary>
    /// Off, Safe and Strict take the values 0, 1 and 2, so Off is the default of an uninitialized
    /// field.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum ReductionSafetyLevels
    {
        Off,
        Safe,
        Strict
    }

    /// <summary>
    /// None is 0 and SilentMode is bit 1; test it with (flags &amp; RunFlags.SilentMode) != 0.
    /// </summary>
    [Flags]
    public enum RunFlags
    {
        None = 0,
        SilentMode = 1
    }

    /// <summary>
    /// Values 0 to 2 grow in detail, so levels compare with &gt;=, e.g. PassAndSubpass &gt;= Pass
    /// holds.
    /// </summary>
    public enum TransformLogVerbosityLevel
    {
        None,
        Pass,
        PassAndSubpass
    }

    [Obfuscation(Exclude=true)]
    public enum QuasarRuntimeTarget
    {
        Quasar_1_0,
        Quasar_1_1
    }

    /// <summary>
    /// Always is 0 and therefore the default value of an uninitialized field of this type.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum UseFunctionPointers
    {
        Always,
        SmartlyAvoid,
        Error
    }

    /// <summary>
    /// RowCyclicGeneric is 0 and so the default.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum ReductionAccessPatterns
    {
        RowCyclicGeneric,
        DoubleRowGeneric
    }

    /// <summary>
    /// Default is 0, so an unset field means the Default assumption rather than Unaligned.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum VectorAlignmentAssumptions
    {
        Default,
        Unaligned
    }

    public enum OptimizationMsgTypes
    {
        /// <summary>
        /// ErrCode arguments are the hyphenated code, an InformationLevel of Novice, Intermediate
        /// or Guru, and a description.
        /// </summary>
        [ErrCode("reduction-application", InformationLevel.Intermediate, "Reduction applied")]
        ReductionApplication,
        [ErrCode("auto-parallelization", InformationLevel.Novice, "Automatic parallelization")]
        AutomaticParallelization,
        /// <summary>
        /// Count is 2, an ordinary member after the two messages rather than an alias.
        /// </summary>
        Count,
    }

    public enum WarningTypes
    {
        [ErrCode("auto-conv-int-scalar", InformationLevel.Guru, "Automatic conversion from int to scalar")]
        AutoConversionIntToScalar,
        [ErrCode("auto-conv-scalar-int", InformationLevel.Intermediate, "Automatic conversion from scalar to int")]
        AutoConversionScalarToInt,
        [ErrCode("auto-conv-vecx-vec", InformationLevel.Intermediate, "Automatic conversion from vec(N) to vec")]
        AutoConversionVecXToVec,
        [ErrCode("missed-opportunity", InformationLevel.Guru, "Missed opportunity for optimization")]
        MissedOpportunityForOptimization,
        [ErrCode("unsafe-reduction", InformationLevel.Guru, "Application of unsafe reduction")]
        UnsafeReduction ,
        [ErrCode("redefined-reduction", InformationLevel.Intermediate, "Redefinition of reduction")]
        RedefinedReduction ,
        [ErrCode("unused-type-param", InformationLevel.Intermediate, "Unused type parameter")]
        UnusedTypeParameter ,
        [ErrCode("unused-variable", InformationLevel.Intermediate, "Unused variable")]
        UnusedVariable ,
        [ErrCode("polymorphic-variable", InformationLevel.Intermediate, "Polymorphic variable")]
        PolymorphicVariable ,
        [ErrCode("potential-type-mismatch", InformationLevel.Intermediate, "Potential type mismatch")]
        PotentialTypeMismatch ,
        [ErrCode("write-closure", InformationLevel.Novice, "Write to closure")]
        WriteToClosureVariable ,
        [ErrCode("parallelization", InformationLevel.Novice, "Parallelization related warnings")]
        Parallelization ,
        [ErrCode("target-platform", InformationLevel.Intermediate, "Target platform-specific warnings")]
        TargetPlatform ,
        [ErrCode("function-param", InformationLevel.Intermediate, "Function parameter related warnings")]
        FunctionParameter ,
        [ErrCode("deprecated", InformationLevel.Novice, "Deprecated warning")]
        Deprecated ,
        [ErrCode("possible-typo", InformationLevel.Novice, "Possible typo")]
        PossibleTypo ,
        [ErrCode("unnecessary-dyn-memory", InformationLevel.Novice, "Unnecessary use of dynamic kernel memory")]
        UnnecessaryDynamicMemory ,
        [ErrCode("shared-mem-overflow", InformationLevel.Intermediate, "Shared memory overflow")]
        SharedMemOverflow ,
        [ErrCode("kernel-dims-mismatch", InformationLevel.Novice, "Dimensionality mismatch of kernel")]
        KernelDimsMismatch ,
        [ErrCode("loop-serialization", InformationLevel.Novice, "Loop serialization related warnings")]
        LoopSerialization ,
        [ErrCode("for-loop-interpreted", InformationLevel.Novice, "For loop interpretation warning")]
        ForLoopInterpreted ,
        [ErrCode("loop-interpreted", InformationLevel.Novice, "While/repeat loop interpretation warning")]
        LoopInterpreted ,
        [ErrCode("require-specialization", InformationLevel.Intermediate, "Function specialization required")]
        RequireSpecialization ,
        [ErrCode("auto-diff-warning", InformationLevel.Intermediate, "Automatic differentiation warning")]
        AutoDiffWarning ,
        [ErrCode("backend-warning", InformationLevel.Intermediate, "Backend compilation warning")]
        BackendCompilationWarning,
        [ErrCode("misalignment-warning", InformationLevel.Intermediate, "Potential array misalignment")]
        MisalignmentWarning,
        /// <summary>
        /// Debug and Generic carry no ErrCode attribute.
        /// </summary>
        Debug,
        Generic,
        /// <summary>
        /// Count = Generic makes Count 27, covering every member from AutoConversionIntToScalar (0)
        /// through Debug (26). Because two names share 27, ToString on that value may print either
        /// name.
        /// </summary>
        Count = Generic,
    }

    public enum PerformanceHints
    {
        [ErrCode("kernel-dyn-memory", InformationLevel.Intermediate, "Use of dynamic kernel memory")]
        KernelDynamicMemory ,
        [ErrCode("unused-code", InformationLevel.Intermediate, "Unused code")]
        UnusedCode ,
        [ErrCode("coalesced-access", InformationLevel.Intermediate, "Uncoalesced memory access")]
        CoalescedAccess ,
        [ErrCode("return-value-ignored", InformationLevel.Intermediate, "Return value ignored")]
        ReturnValueIgnored ,
        [ErrCode("no-sharedmem-upperbound", InformationLevel.Intermediate, "No upperbound for shared memory")]
        NoSharedMemoryUpperbound ,
        [ErrCode("return-value-type-unknown", InformationLevel.Intermediate, "Return value has unknown type")]
        ReturnValueTypeUnknown,
        [ErrCode("return-value-type-toowide", InformationLevel.Intermediate, "Return value type too wide")]
        ReturnValueTypeTooWide,
        [ErrCode("iterative-opt", InformationLevel.Guru, "Iterative optimization")]
        IterativeOptimization,
        [ErrCode("function-pointer-call", InformationLevel.Intermediate, "Function pointer call")]
        FunctionPointerCall,
        [ErrCode("automatic-cast", InformationLevel.Intermediate, "Automatic cast")]
        AutomaticCast,
        [ErrCode("unaligned-memory-access", InformationLevel.Guru, "Unaligned memory access")]
        UnalignedMemoryAccess,
        [ErrCode("error-checks", InformationLevel.Guru, "Error checks required")]
        ErrorChecks,
        [ErrCode("division-avoidable", InformationLevel.Intermediate, "Division can be avoided")]
        DivisionAvoidable,
        [ErrCode("dynamic-indexing", InformationLevel.Intermediate, "Dynamic indexing")]
        DynamicIndexing,
        /// <summary>
        /// Generic has no ErrCode attribute.
        /// </summary>
        Generic,
        /// <summary>
        /// Count = Generic gives 14, the number of hints before Generic; with two names on one
        /// value, ToString may print either.
        /// </summary>
        Count = Generic

    }
}
