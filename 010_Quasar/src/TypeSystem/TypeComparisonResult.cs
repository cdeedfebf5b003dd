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
        DoesnotComply,
        LengthMismatch,
        SizeMismatch,
        FunctionDefRequired,
        FunctionDefMismatch,
        ClassTypeMismatch,
        TypeParameterMismatch,
        TypeMismatch,
        DimensionsOversize,

        /// <summary>
        /// Sentinel after the real results. It must stay last so its value equals the number of
        /// results.
        /// </summary>
        Last,
    }
}
