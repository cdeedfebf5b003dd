/*
 * Marks a matrix type as a slice. The public constructor gives a one-dimensional QVT_MATRIX. Copy
 * takes the base copy and wraps it again, so copies stay SliceTypeInfo.
 */
using System;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Represents a matrix slice
    /// </summary>
    [Serializable]
    public class SliceTypeInfo : QTypeInfo
    {
        public SliceTypeInfo()
            : base(Quasar.Computations.QValue.Types.QVT_MATRIX, 1)
        {
        }

        /// <summary>
        /// Field-by-field copy of a; the typeParameters array and the constant value object are
        /// shared with a.
        /// </summary>
        protected SliceTypeInfo(QTypeInfo a)
        {
            this.typeSpec = a.typeSpec;
            this.typeLength = a.typeLength;
            this.access_modifier = a.access_modifier;
            this.max_dims = a.max_dims;
            this.constantValue = a.constantValue;
            this.flags = a.flags;
            this.typedObjectDef = a.typedObjectDef;
            this.typeParameters = a.typeParameters;
            this.sizeFlags = a.sizeFlags;
            this.sizeFieldFlags = a.sizeFieldFlags;
            this.fixedMatrixSize = a.fixedMatrixSize;
        }

        public override QTypeInfo Copy()
        {
            return new SliceTypeInfo(base.Copy());
        }
    }
}
