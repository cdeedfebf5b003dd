/*
 * Describes a cell vector, matrix or cube whose size is fixed, where each position keeps its own
 * element type in a flat array. Create is the entry point. It turns reference element types into
 * Unspecified and merges all element types to choose matrix, complex matrix or cell matrix. When
 * every element is the same scalar or complex scalar type and the type is not a return type, it
 * returns an ordinary vector or matrix instead. LinearizeIndex and NextIndex share the same
 * last-coordinate-fastest order, which ToString relies on to print elements in nested braces. Copy
 * and GetWidenedType rebuild through Create, so that collapse can apply again.
 */
using System.Linq;
using System.Text;
using System;
using Debug = System.Diagnostics.Debug;
using Quasar.Computations;
using CoreUtils = Quasar.Computations.CoreUtils;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Represents a multidimensional cell matrix or vector type where the size of the type is known at compile time 
    /// (but where the individual cell types may still be dynamic).
    /// </summary>
    [Serializable]
    public class FixedCellTypeInfo : QTypeInfo
    {
        /// <summary>
        /// Size of each dimension; elemTypes holds one entry per cell, stored
        /// last-coordinate-fastest, e.g. dims {2,3} puts position {1,0} at index 3.
        /// </summary>
        public readonly int[] dims;
        public readonly QTypeInfo[] elemTypes;
        /// <summary>
        /// When true, Create keeps the per-cell form even if all cells are the same scalar type.
        /// </summary>
        public readonly bool isReturnType;

        private FixedCellTypeInfo(QValue.Types typeSpec, int max_dims, int[] dims, QTypeInfo[] elemTypes, QTypeInfo[] typeParameters, bool isReturnType)
            : base(typeSpec, max_dims)
        {
            this.dims = dims;
            this.elemTypes = elemTypes;
            this.typeParameters = typeParameters;
            this.sizeFlags = GetSizeFlags(dims);
            this.isReturnType = isReturnType;

            // For vectors the type length is the number of cells, e.g. 3 for three elements.
            if (max_dims == 1)
                this.typeLength = numel;
        }

        protected FixedCellTypeInfo()
        {
        }

        /// <summary>
        /// Writes Unspecified into the caller's elemTypes array in place for every reference-typed
        /// entry, so the array passed in is changed.
        /// </summary>
        public static QTypeInfo Create(int max_dims, int[] dims, QTypeInfo[] elemTypes, bool isReturnType = false)
        {
            for(int i = 0; i < elemTypes.Length; i++)
            {
                if (elemTypes[i].typeSpec == QValue.Types.QVT_VARIABLE_REF 
                    || elemTypes[i].typeSpec == QValue.Types.QVT_MULTIVAR_REF
                    || elemTypes[i].typeSpec == QValue.Types.QVT_MATRIXEL_REF
                    || elemTypes[i].typeSpec == QValue.Types.QVT_MATRIXSLICE_REF
                    || elemTypes[i].typeSpec == QValue.Types.QVT_MATRIXELMEMBER_REF
                    || elemTypes[i].typeSpec == QValue.Types.QVT_MEMBER_REF
                    || elemTypes[i].typeSpec == QValue.Types.QVT_CHECKED_VARIABLE_REF)
                {
                    elemTypes[i] = QTypeInfo.Unspecified;
                }
            }

            // The merged element type becomes the single type parameter and decides the container
            // spec below.
            var elementType = new[] { TypeClass.Merge(elemTypes) };
			
            QValue.Types requiredTypeSpec;
            switch (elementType[0].typeSpec)
            {
                case QValue.Types.QVT_SCALAR: requiredTypeSpec = QValue.Types.QVT_MATRIX; break;
                case QValue.Types.QVT_COMPLEXSCALAR: requiredTypeSpec = QValue.Types.QVT_COMPLEXMATRIX; break;
                default: requiredTypeSpec = QValue.Types.QVT_CELLMATRIX; break;
            }

            // convert to normal variant if possible
            if (!isReturnType && elemTypes.Skip(1).All(elemType => elemType.Equals(elemTypes[0])) && elemTypes.Length > 0)
            {
                if (elemTypes[0].typeSpec == QValue.Types.QVT_SCALAR || elemTypes[0].typeSpec == QValue.Types.QVT_COMPLEXSCALAR)
                {
                    // Example: three scalar cells with max_dims 1 and dims {1,3} become
                    // VectorOfLength(QVT_MATRIX, 3) with typeLength 3.
                    var result = max_dims == 1 ? (requiredTypeSpec == QValue.Types.QVT_CELLMATRIX ? CellVec : VectorOfLength(requiredTypeSpec, CoreUtils.Prod(dims), QTypeInfo.Flags.None)) : MatrixOfSize(requiredTypeSpec, dims, QTypeInfo.Flags.None);
                    result.typeParameters = elementType;
                    result.typeLength = elemTypes.Length;
                    return result.Normalize();
                }
            }

            return new FixedCellTypeInfo(requiredTypeSpec, max_dims, dims, elemTypes, elementType, isReturnType);
        }

        /// <summary>
        /// Falls back to Unspecified when fewer coordinates are given than the type has dimensions.
        /// </summary>
        public override QTypeInfo GetElementTypeAtPosition(params int[] pos)
        {
            int index;
            if (LinearizeIndex(pos, out index))
                return elemTypes[index];
            else
                return GetElementType();
        }

        /// <summary>
        /// Only dims and the cell types are compared; max_dims, isReturnType and base fields are
        /// not.
        /// </summary>
        public override bool Equals(object obj)
        {
            FixedCellTypeInfo info = obj as FixedCellTypeInfo;

            if (info == null)
                return false;

            return dims.SequenceEqual(info.dims) && elemTypes.SequenceEqual(info.elemTypes);
        }

        public override int GetHashCode()
        {
            int xorOfDims = 0;

            foreach (int dim in dims)
                xorOfDims ^= (dim << 11);

            foreach (QTypeInfo type in elemTypes)
                xorOfDims ^= type.GetHashCode();

            return base.GetHashCode();
        }

        public static FixedCellTypeInfo VoidType
        {
            // A fresh object on each call with dims {1,0} and no cells, so IsVoid is true.
            get { return new FixedCellTypeInfo(QValue.Types.QVT_CELLMATRIX, 1, new int[] { 1, 0 }, new QTypeInfo[0], new[] { Unspecified }, false); }
        }

        public bool IsVoid
        {
            get { return numel == 0; }
        }

        public int numel
        {
            get { return elemTypes.Length; }
        }
        
        public override QTypeInfo GetElementType()
        {
            return Unspecified;
        }

        public override bool IsDynamic
        {
            get
            {
                // A type with no cells is never dynamic, whatever the base reports.
                if (elemTypes.Length == 0) return false;
                return base.IsDynamic;
            }
        }

        /// <summary>
        /// Row-major linearization: index = pos[0], then index*dims[j]+pos[j] for each further
        /// dimension. Example: dims {2,3}, pos {1,2} gives 1*3+2 = 5. Coordinates must lie inside
        /// dims, since they are not range-checked here.
        /// </summary>
        bool LinearizeIndex(int[] pos, out int index)
        {
            // A vector addressed by one coordinate uses it directly as the cell index.
            if (pos.Length == 1 && max_dims == 1)
            {
                index = pos[0];
                return true;
            }

            if (pos.Length < max_dims)
            {
                index = -1;
                return false;
            }

            index = pos[0];
            // Extra coordinates beyond max_dims are ignored.
            var lng = Math.Min(dims.Length, max_dims);

            for (int j = 1; j < lng; j++)
                index = index * dims[j] + pos[j];

            return true;
        }

        protected int[] CreateIndex()
        {
            return new int[max_dims];
        }

        /// <summary>
        /// Odometer step: increments the last coordinate and carries leftward, resetting each one
        /// that reaches its size. It returns how many dimensions wrapped. Example: dims {2,3},
        /// index {0,2} becomes {1,0} and returns 1.
        /// </summary>
        protected int NextIndex(int[] index)
        {
            int r = 0;
            if (max_dims == 1)
            {
                // Vectors wrap at the cell count instead of at dims.
                index[0]++;
                if (index[0] >= numel)
                {
                    index[0] = 0;
                    r = 1;
                }
            }
            else
            {
                for (int i = index.Length - 1; i >= 0; i--)
                {
                    index[i]++;
                    if (index[i] >= dims[i])
                    {
                        r++;
                        index[i] = 0;
                    }
                    else break;
                }
            }

            return r;
        }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            switch (max_dims)
            {
                case 1: buffer.Append("vec"); break;
                case 2: buffer.Append("mat"); break;
                case 3: buffer.Append("cube"); break;
                default: buffer.AppendFormat("cube{{{0}}}", max_dims); break;
            }

            buffer.Append('[');
            var fmt = new CoreUtils.DefaultMatrixFormatter(buffer, "{", "}") { insertSpaces = false };

            var index = CreateIndex();
            for(int i = 0; i < max_dims; i++)
                fmt.BeginDim();

            for(int i = 0; i < numel; i++)
            {
                var typeInfo = GetElementTypeAtPosition(index);
                fmt.NextElem(typeInfo.ToString());

                // The wrap count says how many brace levels to close and reopen before the next
                // cell.
                int startDim = NextIndex(index);
                // No separator or brace change follows the last cell; the closing loop below ends
                // every open level.
                if (i < numel - 1)
                {
                    for (int j = 0; j < startDim; j++)
                        fmt.EndDim();
                    
                    fmt.Separator();
                    for (int j = 0; j < startDim; j++)
                        fmt.BeginDim();
                }
            }

            for(int i = 0; i < max_dims; i++)
                fmt.EndDim();

            buffer.Append(']');

            AddModifiersToStringBuilder(buffer);

            return buffer.ToString();
        }

        /// <summary>
        /// isReturnType is not carried over, so copying a return type of uniform scalars yields an
        /// ordinary vector or matrix.
        /// </summary>
        public override QTypeInfo Copy()
        {
            return FixedCellTypeInfo.Create(max_dims, dims, 
                                            CoreUtils.Map(elemTypes, (CoreUtils.MappingFunction<QTypeInfo, QTypeInfo>)((QTypeInfo s) => s.Copy())), false);
        }

        public override QTypeInfo GetWidenedType(WideningModes wideningMode)
        {
            return Create(max_dims, dims, CoreUtils.Map(elemTypes, (CoreUtils.MappingFunction<QTypeInfo, QTypeInfo>)(s => s.GetWidenedType(wideningMode))), false);
        }
    }
}
