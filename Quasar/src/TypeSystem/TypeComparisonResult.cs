using System;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Comply is 0, so a zero result means the types match.
    /// </summary>
    public enum TypeComparisonResult
    {
        // Type system comparison results

        Comply = 0,
        ConstantMismatch,
        NeedsToBeInteger,
        NeedsToBeScalar,
        NeedsToBeScalarVec,
        NeedsToBeScalarVecX,
        IntegerPrecisionMismatch,
        FloatPrecisionMismatch,
        PointerMismatch,
        VecXMismatch,
        UnknownType,

        // Inference results: the value is accepted after the named conversion.

        /// <summary>The type replaces the specification (the specification is wider).</summary>
        Replace,
        /// <summary>The value is accepted after a cast.</summary>
        Cast,
        /// <summary>The value replaces the specification after a cast per element type (vecX as vec).</summary>
        ReplacePerTypeCast,
        /// <summary>The types cannot be compared yet (unknown parts).</summary>
        Indeterminate,
        /// <summary>The types cannot be compared exactly, but approximately match.</summary>
        ApproximateIndeterminate,
        /// <summary>The value is accepted after a cast in the forward direction only.</summary>
        ForwardCast,
        /// <summary>The type matches and can still be specialized (e.g. an integer type).</summary>
        Specialize,
        /// <summary>The type matches after a cast and can still be specialized.</summary>
        SpecializeOnlyCast,
        /// <summary>The value has a lower rank (fewer dimensions) than the specification.</summary>
        LowerRank,
        /// <summary>
        /// Cut-off between the results a mild comparison accepts (the ones above: a match, a
        /// possible match or an inference result) and the mismatches below.
        /// </summary>
        ErrorList,

        DoesnotComply,
        LengthMismatch,
        SizeMismatch,
        FunctionDefRequired,
        FunctionDefMismatch,
        ClassTypeMismatch,
        TypeParameterMismatch,
        TypeMismatch,
        DimensionsOversize,

        /// <summary>Possible mismatch that an instantiation of a scalar type parameter may resolve.</summary>
        PotentialMismatch_ScalarTypeInstantiation,
        /// <summary>Possible mismatch that an instantiation of a type parameter may resolve.</summary>
        PotentialMismatch_TypeInstantiation,
        /// <summary>Possible mismatch that explicit type arguments may resolve.</summary>
        PotentialMismatch_TypeExplicitation,

        /// <summary>
        /// Sentinel after the real results. It must stay last so its value equals the number of
        /// results.
        /// </summary>
        Last,
    }
}
