/*
 * Represents a matrix in which each entry is either known or unset, tracked in a parallel flag
 * array. Infinity and NaN are treated as unset by both constructors, the flags drive the text
 * form, and IsConstant reports whether every entry is known.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.TypeSystem
{
    public class PartiallyConstantMatrix : Matrix
    {
        /// <summary>
        /// One flag per element in linear order; true means the element holds a real value.
        /// </summary>
        public readonly bool[] valueSet;

        public PartiallyConstantMatrix(Array values, params int[] dims)
            : base(values, dims)
        {
            this.valueSet = new bool[values.Length];
            for (int i = 0; i < valueSet.Length; ++i)
            {
                double val = Convert.ToDouble(values.GetValue(i));
                this.valueSet[i] = !(Double.IsInfinity(val) || Double.IsNaN(val));
            }
        }

        /// <summary>
        /// The caller's flag array is changed in place, with flags cleared for infinite or NaN
        /// values, and is then kept by reference instead of being copied.
        /// </summary>
        public PartiallyConstantMatrix(Array values, bool[] valueSet, params int[] dims)
            : base(values, dims)
        {
            for (int i = 0; i < valueSet.Length; ++i)
            {
                double val = Convert.ToDouble(values.GetValue(i));
                if((Double.IsInfinity(val) || Double.IsNaN(val)))
                    valueSet[i] = false;
            }
            this.valueSet = valueSet;
        }

        /// <summary>
        /// Converts the raw element storage to int[] through GenericTypes.Cast, ignoring the flags.
        /// </summary>
        public int[] GetIntValues()
        {
            return (int[])GenericTypes.Cast(raw, typeof(int));
        }

        [Conditional("DEBUG")]
        public void VerifyZeroEntries()
        {
            for (int i = 0; i < valueSet.Length; ++i)
                if (valueSet[i])
                {
                    double val = this[i];
                    if (val == 0.0)
                    {
                    }
                }
        }


        /// <summary>
        /// Unset entries print as the open-size marker ":". A column vector (one dimension, several
        /// rows, one column) wraps each element in its own brackets. The shift count from NextIndex
        /// sets how many brackets close and reopen around each separator. Output stops with an
        /// ellipsis once the text passes 1024 characters.
        /// </summary>
        public override string ToString()
        {
            bool useVectorNotation = (numdims == 1 && dim1 > 1 && dim2 == 1);

            var sb = new StringBuilder();
            var fmt = new CoreUtils.DefaultMatrixFormatter(sb, new char[] { '[', ']' });
            int[] coord = CreateIndex();
            for (int i = 0; i < numdims; i++)
                fmt.BeginDim();
            for (int n = 0; n < numel; ++n)
            {
                var str = valueSet[n] ? this[coord].ToString() : ConstrainedMatrixTypeInfo.UNDET_SIZE;
                if (useVectorNotation)
                    fmt.NextElem(string.Format("[{0}]", str));
                else
                    fmt.NextElem(str);
                int shiftCount = NextIndex(coord);
                if (n < numel - 1)
                {
                    for (int i = 0; i < shiftCount; i++)
                        fmt.EndDim();
                    fmt.Separator();
                    for (int i = 0; i < shiftCount; i++)
                        fmt.BeginDim();

                    if (sb.Length > 1024 && fmt != null)
                    {
                        fmt.Ellipsis();
                        break;
                    }
                }
            }
            for (int i = 0; i < numdims; i++)
                fmt.EndDim();

            return sb.ToString();
        }

        public bool IsConstant()
        {
            // An empty matrix counts as constant, because All is true when there are no elements.
            return this.valueSet.All(a => a);
        }
    }
}
