using System;

namespace Quasar.Computations
{
    /// <summary>
    /// Runtime constants shared by the computation engines.
    /// </summary>
    public static class QRuntime
    {
        /// <summary>
        /// Names of the operand type pairs of a binary operator: the codes that an engine's
        /// binary_op_lut holds for [type of x, type of w] (CpuEngine's constructor fills it), so
        /// they are int constants that switch statements over the table can use as labels. The
        /// first name is the left operand: MatrixScalar is a matrix x with a scalar w. Pairs not in
        /// the table stay 0 (Unsupported).
        /// </summary>
        public static class QValueTypeCombination
        {
            public const int Unsupported = 0;
            public const int ScalarScalar = 1;
            public const int MatrixScalar = 2;
            public const int ScalarMatrix = 3;
            public const int MatrixMatrix = 4;
            public const int ComplexComplex = 5;
            public const int ComplexMatrixComplex = 6;
            public const int ComplexComplexMatrix = 7;
            public const int ComplexMatrixComplexMatrix = 8;
            /// <summary>Complex scalar x with real scalar w.</summary>
            public const int ComplexScalarScalar = 9;
            public const int ScalarComplexScalar = 10;
            public const int ComplexMatrixScalar = 11;
            public const int ScalarComplexMatrix = 12;
            /// <summary>Real matrix x with complex scalar w.</summary>
            public const int MatrixComplex = 13;
            /// <summary>Complex scalar x with real matrix w.</summary>
            public const int ComplexMatrix = 14;
            public const int ComplexMatrixMatrix = 15;
            public const int MatrixComplexMatrix = 16;
            public const int CellMatrixCellMatrix = 17;
            public const int StringString = 18;
            /// <summary>Real or complex scalar x with cell matrix w.</summary>
            public const int ScalarCellMatrix = 19;
            public const int CellMatrixScalar = 20;
            /// <summary>Two objects (typed or untyped).</summary>
            public const int ReferenceReference = 21;
            /// <summary>Two values of a type without operators (struct arrays): only compared.</summary>
            public const int UndefinedUndefined = 22;
            /// <summary>Real or complex scalar x with an object w.</summary>
            public const int ScalarReference = 23;
            public const int ReferenceScalar = 24;
        }
    }
}
