/*
 * Recognizes an affine matrix that only scales each axis by an integer and shifts it by an
 * integer, and turns it into a Lattice of strides and offsets. A list of lattices is reduced to a
 * boolean mask over the residue classes of the first lattice's stride cell. HasIntersection
 * reports an overlap when two such masks mark the same index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;

namespace Quasar.Compiler.CodeFactory.Tools
{
    /// <summary>
    /// Represents a lattice  between (0,...,0) and stride
    /// Offset is used for displaced lattices
    ///
    /// </summary>
    public class Lattice
    {

        public int[] stride;  
        public int[] offset; //Displacement

        protected Lattice()
        {

        }

        public bool IsValid
        {
            // A zero stride would make CalculateMask take a remainder by zero and size its mask as
            // zero.
            get { return stride.All(stride => stride != 0); }
        }

        public static bool TryCreateLattice(SymMatrix matrix, out Lattice lattice)
        {
            // The last row and column hold the homogeneous part, so there is one stride and one
            // offset per remaining row; rows [2,0,1], [0,3,-1], [0,0,1] give stride {2,3} and
            // offset {1,-1}.
            var strides = new int[matrix.rows-1];
            var offsets = new int[matrix.rows-1];
            for(var i = 0; i < matrix.rows;i++)
            {
                for(var j = 0; j < matrix.cols;j++)
                {
                    // Off-diagonal cells outside the last column must be zero, diagonal cells
                    // integer strides, and last-column cells integer offsets, except the bottom
                    // corner, which must be 1.
                    if(i != j && j < matrix.cols - 1  &&  !matrix.GetCell(i,j).IsConstantScalarWithValue(0d))
                    {
                        lattice = null;
                        return false;
                    }
                    else
                        if(i == j && j < matrix.cols - 1 &&  !matrix.GetCell(i,j).IsConstantInt(out strides[i]))
                    {
                        lattice = null;
                        return false;
                    }
                        else
                            if(j == matrix.cols - 1 && i < matrix.rows - 1 && !matrix.GetCell(i,j).IsConstantInt(out offsets[i]))
                            {
                                lattice = null;
                                return false;
                            }
                            else if (j == matrix.cols - 1 && i == matrix.rows - 1 && !matrix.GetCell(i, j).IsConstantScalarWithValue(1d))
                            {
                                lattice = null;
                                return false;
                            }
                }
            }
 
            lattice = new Lattice();
            lattice.stride = strides;
            lattice.offset = offsets;
            return true;
           
        }

        public static bool TryCreateLattice(SymMatrix matrix, List<Lattice> lattices)
        {
            Lattice lattice;
            if (Lattice.TryCreateLattice(matrix, out lattice))
            {
                // The lattice is appended only on success, so a matrix that fails leaves the list
                // unchanged.
                lattices.Add(lattice);
                return true;
            }
            return false;
        }

        public bool StridesEqual(Lattice b)
        {
            return this.stride.SequenceEqual(b.stride);
        }

        public static bool[] CalculateMask(List<Lattice> lattices)
        {

            // Every lattice is placed relative to the first lattice's strides; an empty list fails
            // here at lattices[0], which HasIntersection guards against.
            var stride = lattices[0].stride;
            var mask = new bool[CoreUtils.Prod(stride)];
            foreach (var lattice in lattices)
            {
                var position = new int[lattice.offset.Length];
                for (var i = 0; i < position.Length; i++)
                    position[i] = ((lattice.offset[i] % stride[i]) + stride[i]) % stride[i];
                mask[Utils_II.pos2ind(stride, position)] = true;
            }

            return mask;
        }

        internal static bool HasIntersection(List<Lattice> latticesA, List<Lattice> latticesB)
        {
            if (latticesA.Count == 0 || latticesB.Count == 0)
                return false;
            var masked_a =CalculateMask(latticesA);
            var masked_b =CalculateMask(latticesB);
            // Zip stops at the shorter mask; the result is true as soon as any index is marked in
            // both.
            return masked_a.Zip(masked_b ,((a,b)=> a&&b )).Any(v=>v);
        }
    }
}
