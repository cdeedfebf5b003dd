/*
 * Turns Quasar kernel matrix and vector reads into CUDA source text, and builds the names of the
 * templated getter and setter helpers that text calls. EmitMatrixElementRead handles reads with
 * one index per dimension, and also a single linear index into a vector, matrix or cube.
 * EmitMatrixSliceRead handles reads where at most one index is a vector. Each vector slice is
 * either mapped back to element reads or lowered to one slice-getter call or a per-element vector
 * constructor. Both readers emit into a fresh variable through AddAssignmentStatement and return
 * its KRef, so callers chain further emits on the result.
 */
namespace Quasar.Compiler.Backends.CUDA
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Quasar.Compiler;
    using Quasar.Computations;
    using Quasar.Computations.Math;
    using Quasar.TypeSystem;
    using FA = Quasar.TypeSystem.AccessModifiers;

    /// <summary>
    /// This class represents an CUDA function generator, which generate the Quasar kernel intermediate representation to CUDA. 
    /// </summary>
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Builds a setter template name such as prefix + "_set_vec_at&lt;suffix,T,4,true&gt;" for
        /// an aligned 4-wide vector store, or prefix + "_set_at&lt;suffix,T,5&gt;" for a 5-D scalar
        /// store.
        /// </summary>
        protected string GetSetterName(FA modifier, int dims, KRef elemType, Nullable<KRef> vecType, bool aligned = true)
        {
            // A checked access can raise a bounds error at run time, so the generator records that
            // exception handling must be emitted.
            if (modifier == FA.@checked)
                useExceptionHandling = true;

            String dType;
            StringBuilder sb = new StringBuilder();
            sb.Append(GetDimensionsPrefix(dims));
            sb.Append((vecType == null) ? "_set_at" : "_set_vec_at");
            sb.Append("<");
            sb.Append(GetModifierSuffix(modifier));
            sb.Append(",");
            sb.Append(dType = TranslateTypeName(elemType, TypeConverter));
            if (vecType != null)
            {
                sb.Append(",");
                sb.Append(vecType.Value.length);
                sb.Append(",");
                sb.Append(aligned ? "true" : "false");
            }
            else if (dims > 3)
            {
                sb.Append(",");
                sb.Append(dims);
                // dType is cleared here because the last template argument is now the dimension
                // count, not the type name, so the closing bracket needs no separating space.
                dType = string.Empty;
            }
            // A nested template type such as a vector of complex ends in '>', and the space keeps
            // the closing bracket from forming '>>'.
            if (dType.EndsWith(">")) {
              sb.Append(" "); // relevant to 4.3.0 nvcc, as the ">>" leads to compile error
            }
            sb.Append(">");
            return sb.ToString();
        }

        protected string GetSetterName(FA modifier, int dims, KRef elemType)
        {
            // Passes null for the vector type, so this overload always yields the scalar "_set_at"
            // form.
            return GetSetterName(modifier, dims, elemType, null );
        }

        protected string GetAtomicSetterName(FA modifier, int dims)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GetDimensionsPrefix(dims));
            sb.Append("_at");
            return sb.ToString();
        }

        protected string GetSliceGetterName(FA modifier, int dims, KRef elemType, KRef vecType, bool aligned)
        {
            // Passes false for the by-reference flag, so slice getters always return by value.
            return GetGetterName(modifier, dims, elemType, vecType, false, aligned);
        }

        protected string GetSliceSetterName(FA modifier, int dims, KRef elemType, KRef vecType, bool aligned)
        {
            return GetSetterName(modifier, dims, elemType, vecType, aligned);
        }
        public virtual KRef EmitMatrixElementRead(KRef matrix, KRef[] indices)
        {
            // Index 0 may be a linear index into a vector, matrix or cube, which is handled before
            // the per-dimension path below.
            var var = GetVariable(matrix);

            if (indices.Length == 1)
            {
                if (matrix.type == KTypeId.vec || matrix.type == KTypeId.mat || matrix.type == KTypeId.cube)
                {
                    var index = GetVariable(indices[0]);
                    var ret = CreateVariable(matrix.get_elem_type());

                    // Constant folding applies only when both the matrix contents and the index
                    // are compile-time constants, and never to cubes. For example, reading element
                    // 2 of a constant [1, 4, 9] emits the integer constant 9 instead of a runtime
                    // load.
                    if (var.mtx_constant != null && index.constant != null && matrix.type != KTypeId.cube)
                    {
                        // The index is validated against numel, so an out-of-range constant index
                        // fails at compile time rather than in the kernel.
                        int numel = Convert.ToInt32(index.constant);
                        if (numel < 0 || numel >= var.mtx_constant.numel)
                            throw new KernelFunctionGeneratorException("Vector index out of bounds ({0}), allowed values are from 0 to {1}!", numel, var.mtx_constant.numel - 1);
                        else {
                            double val = var.mtx_constant[numel];
                            // A folded whole-number value that fits in an int is emitted as an integer
                            // constant; anything else stays a double.
                            if (val >= Int32.MinValue && val <= Int32.MaxValue && val == Math.Floor(val)) return EmitConstant(Convert.ToInt32(val));	// inlining
                            else return EmitConstant(val);
                        }
                    } else
                    {
                        AddAssignmentStatement(ret, GetVectorIndexer(var, index, IndexerTypes.Get));
                        return ret.data;
                    }
                }
            }

            if (matrix.num_dims == indices.Length)
            {
                var elem_type = matrix.get_elem_type();
                var ret = CreateVariable(elem_type);
                var vindices = new Variable[indices.Length];
                ExpressionFlags flags = ExpressionFlags.DisableSubstitution;

                // Complex scalars that are not pointer references, and half values, are read by
                // reference, which selects a different getter name below.
                if (elem_type.type == KTypeId.cscalar && !elem_type.is_pointerref() || elem_type.is_half())
                    ret.byRef = true;

                var getter = GetGetterName(var.data.modifiers, matrix.num_dims, var.data.get_elem_type(), ret.byRef);
                for (int i = 0; i < vindices.Length; ++i) vindices[i] = GetVariable(indices[i]);

                if ((platformTarget & PlatformTargets.NVidia_CUDA) > 0 && (matrix.modifiers & FA.hwtex_any) > 0)
                {
                    if ((matrix.modifiers & FA.hwtex_any) > 0)
                        throw new KernelFunctionGeneratorException("Matrix slice accessor - a single-component hardware texturing modifier is required (e.g., hwtex_nearest(1))!");
                    if ((var.flags & VariableFlags.IsInputArg) == 0 || functionType != FunctionTypes.KernelFunction)
                        throw new KernelFunctionGeneratorException("Matrix element read: hardware texture mapping is only allowed on kernel function parameters!");

                    var source = new ConstantExpr<string>(MakeTextureName(var));
                    var flag = ExpressionFlags.HasNoSideEffects;
                    Expression expr;
                    switch (matrix.num_dims)
                    {
                        // Texture coordinates use the reversed index order, so the last index
                        // becomes x, and 0.5 is added to address texel centres.
                        case 1: expr = new ParametricExpression("tex1D({0}, {1} + 0.5f)", flag, source, vindices[0]); break;
                        case 2: expr = new ParametricExpression("tex2D({0}, {1} + 0.5f, {2} + 0.5f)", flag, source, vindices[1], vindices[0]); break;
                        case 3: expr = new ParametricExpression("tex3D({0}, {1} + 0.5f, {2} + 0.5f, {3} + 0.5f)", flag, source, vindices[2], vindices[1], vindices[0]); break;
                        default: throw new KernelFunctionGeneratorException("The hardware texturing unit only supports up to 3 dimensions!");
                    }
                    expr.SetDisableSubstitution();

                    // In double precision the texture fetch returns a narrower type, so it is cast
                    // back to scalar.
                    if (typeEnvironment.ScalarType == ScalarTypes.Double && ret.data.type == KTypeId.scalar)
                        expr = new ParametricExpression("autocast<scalar>({0})", expr);

                    AddAssignmentStatement(ret, expr);
                    return ret.data;
                }
                else
                {
                    // DisableSubstitution is kept only for single precision; other scalar types
                    // allow the read to be substituted into later expressions.
                    if (typeEnvironment.ScalarType != ScalarTypes.Single)
                        flags = ExpressionFlags.Default;

                    switch (matrix.num_dims)
                    {
                        case 1: AddAssignmentStatement(ret, flags, "{0}({1}, {2})", getter, var, vindices[0]); break;
                        case 2: AddAssignmentStatement(ret, flags, "{0}({1}, make_int2({2}, {3}))", getter, var, vindices[0], vindices[1]); break;
                        case 3: AddAssignmentStatement(ret, flags, "{0}({1}, make_int3({2}, {3}, {4}))", getter, var, vindices[0], vindices[1], vindices[2]); break;
                        default:
                            // var3[({1})] may trigger nvcc bug for 4+ nd slice indexers; thus forcing construct_X
                            var str = new StringBuilder("({0}({1}, make_intN("); for (int i = 0; i < matrix.num_dims; ++i) { if (i > 0) str.Append(", "); str.AppendFormat("{{{0}}}", i + 2); } str.Append(")))");
                            AddAssignmentStatement(ret, str.ToString(), new List<Expression>() { getter, var }.Concat(vindices.Select(t => (Expression)t)).ToArray());
                            break;
                    }

                    return ret.data;
                }
            }
            else if (indices.Length > matrix.num_dims)
                return EmitMatrixElementRead(matrix, Utils.Subarray(indices, 0, matrix.num_dims));
            else
                throw new KernelFunctionGeneratorException("Matrix element read: wrong arguments: indexing a variable of type `{0}` with {1} {2}!", matrix.GetTypeInfo(), indices.Length, (indices.Length != 1) ? "indices" : "index");
        }

        private string MakeTextureName(Variable mat)
        {
            // The texture name pairs the current function name with the variable's original name,
            // so same-named parameters in different kernels get distinct texture names.
            return writer.functionName + "_" + mat.originalName;
        }

        private string MakeSurfaceName(Variable mat)
        {
            return string.Format("surf_{0}_{1}", writer.functionName, mat.originalName);
        }

        /// <summary>
        /// Accepts index lists in which at most one entry is a vector of length other than 1, and
        /// reports that entry's length as the slice length (1 if every index is scalar). For
        /// example, (i, [0,1,2,3]) gives length 4 and true; two vector indices, or a zero-length
        /// one, give false.
        /// </summary>
        protected bool IsValidSliceIndexer(KRef[] indices, out int length)
        {
            int cnt_nonscalar = 0;
            bool allvalid = true;
            length = 1;

            for (int i = 0; i < indices.Length; ++i)
            {
                if (!indices[i].is_vec_of_length(1))
                {
                    ++cnt_nonscalar;
                    length = indices[i].length;

                    allvalid &= (length > 0);
                }
            }

            return (allvalid && cnt_nonscalar <= 1);
        }
        /// <summary>
        /// Picks one of three lowerings by index shape and throws for any other shape.
        /// </summary>
        public virtual KRef EmitMatrixSliceRead(KRef matrix, KRef[] indices, bool aligned)
        {
            int length;

            // A single vector holding one coordinate per dimension is passed whole to the getter
            // as a packed index.
            if (indices.Length == 1 && indices[0].is_vec_of_length(matrix.num_dims))
            {
                var var = GetVariable(matrix);
                var retvar = CreateVariable(matrix.get_elem_type());
                var vindices = GetVariable(indices[0]);
                var elem_type = matrix.get_elem_type();

                if (elem_type.type == KTypeId.cscalar && !elem_type.is_pointerref())
                    retvar.byRef = true;

                var getter = GetGetterName(var.data.modifiers, matrix.num_dims, var.data.get_elem_type(), retvar.byRef);

                if ((platformTarget & PlatformTargets.NVidia_CUDA) > 0 && (matrix.modifiers & FA.hwtex_any) > 0)
                {
                    return EmitMatrixElementRead(matrix, Enumerable.Range(0, matrix.num_dims).Select(r => EmitMatrixElementRead(indices[0], new KRef[] { EmitConstant(r) })).ToArray());
                }
                else
                {
                    AddAssignmentStatement(retvar, ExpressionFlags.Default, "{0}({1}, {2})", getter, var, vindices);
                    return retvar.data;
                }
            }
            else if (indices.Length == 1 && matrix.is_vecX() && IsValidSliceIndexer(indices, out length))
            {
                var keys = new KRef[length];
                for (int i = 0; i < length; ++i)
                {
                    var num = EmitConstant(i);
                    var key = GetVariable(EmitMatrixElementRead(indices[0], new KRef[] { num })).data;
                    keys[i] = GetVariable(EmitMatrixElementRead(matrix, new KRef[] { key })).data;
                }
                return EmitMatrixConstructor(keys);
            }
            else if (indices.Length == matrix.num_dims && IsValidSliceIndexer(indices, out length))
            {
                var var = GetVariable(matrix);
                var vindices = new Variable[indices.Length];
                for (int i = 0; i < vindices.Length; ++i) vindices[i] = GetVariable(indices[i]);

                var exb = new ExpressionBuilder();

                if ((platformTarget & PlatformTargets.NVidia_CUDA) > 0 && (matrix.modifiers & FA.hwtex_any) > 0)
                {
                    if ((matrix.modifiers & FA.hwtex_any) == 0)
                        throw new KernelFunctionGeneratorException("Matrix slice accessor - a multi-component hardware texturing modifier is required (e.g., hwtex_nearest(4))!");
                    if ((var.flags & VariableFlags.IsInputArg) == 0 || functionType != FunctionTypes.KernelFunction)
                        throw new KernelFunctionGeneratorException("Matrix element read: hardware texture mapping is only allowed on kernel function parameters!");

                    // The texture path treats the last dimension as the components of a texel: 2
                    // when hwtex_2c is set, otherwise 4. For this reason only num_dims - 1 indices
                    // become coordinates.
                    var num_comps = ((matrix.modifiers & FA.hwtex_2c) == 0) ? 4 : 2;
                    var retvar = CreateVariable(matrix.get_elem_vec_type(num_comps));
                    var source = new ConstantExpr<string>(MakeTextureName(var));
                    var flag = ExpressionFlags.HasNoSideEffects;
                    Expression expr;
                    switch (matrix.num_dims - 1)
                    {
                        case 1: expr = new ParametricExpression("tex1D({0}, {1} + 0.5f)", flag, source, vindices[0]); break;
                        case 2: expr = new ParametricExpression("tex2D({0}, {1} + 0.5f, {2} + 0.5f)", flag, source, vindices[1], vindices[0]); break;
                        case 3: expr = new ParametricExpression("tex3D({0}, {1} + 0.5f, {2} + 0.5f, {3} + 0.5f)", flag, source, vindices[2], vindices[1], vindices[0]); break;
                        default: throw new KernelFunctionGeneratorException("The hardware texturing unit only supports up to 3 dimensions!");
                    }
                    expr.SetDisableSubstitution();

                    // In double precision the fetched texel is cast to the double vector type,
                    // whose translated name gets the '>' spacing fix.
                    if (typeEnvironment.ScalarType == ScalarTypes.Double && retvar.data.type == KTypeId.vec)
                        expr = new ParametricExpression("autocast<{0}>({1})", RightAngleBracketFix(TranslateTypeName(retvar.data.GetTypeInfo(), TypeConverter, true, false, false)), expr);

                    AddAssignmentStatement(retvar, expr);
                    // The fetched texel vector is then sliced by the last index through a
                    // recursive call on a one-dimensional vector.
                    return EmitMatrixSliceRead(retvar.data, new KRef[] { Utils_II.Last(indices) }, aligned);
                }
                else
                {
                    var retvar = CreateVariable(matrix.get_elem_vec_type(length));

                    // Because at most one index is a vector, a non-scalar linear sequence in the
                    // last position is the only vector index. In that case one slice getter reads
                    // the whole contiguous run from its start index.
                    if (SupportsLinearSequence(matrix) && !Utils_II.Last(vindices).data.is_vec_of_length(1) && Utils_II.Last(vindices).is_linear_sequence)
                    {
                        exb.Append("(");
                        exb.Append(GetSliceGetterName(var.data.modifiers, matrix.num_dims, matrix.get_elem_type(), matrix.get_elem_vec_type(length), aligned));
                        exb.Append("({0},", var);
                        exb.Append(MakeSequentialSliceIndex(matrix.num_dims, indices, vindices));
                        exb.Append("))");
                    }
                    else
                    {
                        // Otherwise the vector is assembled element by element. For length 3 with
                        // real elements this emits make_scalar3((get(x, idx0)),(get(x,
                        // idx1)),(get(x, idx2))).
                        exb.Append(GetVectorConstrName(var.data.get_elem_vec_type(length)));
                        for (int i = 0; i < length; ++i)
                        {
                            exb.Append((i != 0) ? "," : "(");
                            exb.Append("(");
                            exb.Append(GetGetterName(var.data.modifiers, matrix.num_dims, matrix.get_elem_type(), false));
                            exb.Append("({0},", var);
                            exb.Append(MakeNonSequentialSliceIndex(matrix.num_dims, indices, vindices, i));
                            exb.Append("))");
                        }
                        exb.Append(")");
                    }

                    if (typeEnvironment.ScalarType == ScalarTypes.Single)
                        exb.flags = ExpressionFlags.DisableSubstitution;

                    AddAssignmentStatement(retvar, exb);
                    return retvar.data;
                }
            }
            else
            {
                var num_indices = (indices.Length == 1) ? indices[0].length : indices.Length;

                if (num_indices == matrix.num_dims)
                    throw new KernelFunctionGeneratorException("Matrix slice accessor - the slicing operation is not supported!");
                else
                    throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!", num_indices, matrix.num_dims);
            }
        }

        /// <summary>
        /// Chooses the CUDA constructor by element kind: complex, half, native integer of the
        /// masked precision, or real scalar. Lengths above 4 use the "N" suffix, so a 3-wide real
        /// vector gives make_scalar3 and an 8-wide one gives make_scalarN.
        /// </summary>
        private static string GetVectorConstrName(KRef value)
        {
            int len = value.length;

            if (value.is_complex())
                return "make_cscalar" + ((len > 4) ? "N" : len.ToString());
            else if (value.is_half())
                return "make___half" + ((len > 4) ? "N" : len.ToString());
            else if (value.is_integer())
                return "make_" + GetNativeIntegerType(value.precision & QTypeInfo.Flags.Integer_PrecisionMask) + ((len > 4) ? "N" : len.ToString());
            else
                return "make_scalar" + ((len > 4) ? "N" : len.ToString());
        }

        /// <summary>
        /// Decides whether the contiguous slice getter may be used. It is allowed for any 3-D
        /// access, and for 0 to 2 dimensions only when the masked access modifier is none,
        /// unchecked, checked or safe. It is never allowed above 3 dimensions.
        /// </summary>
        private static bool SupportsLinearSequence(KRef matrix)
        {
            var mod = ((matrix.modifiers & FA.access_flags) & ~FA.none);

            switch (matrix.num_dims)
            {
                case 3:
                    return true;
                case 2:
                case 1:
                case 0:
                    return mod == FA.none || mod == FA.@unchecked || mod == FA.@checked || mod == FA.safe;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the coordinate tuple for the i-th element of a non-sequential slice. Scalar
        /// indices are copied unchanged, and the vector index contributes its i-th element. For
        /// example, indices (r, c) with c constant [4,7,9] and i=1 give make_int2(r,7).
        /// </summary>
        protected Expression MakeNonSequentialSliceIndex(int num_dims, KRef[] indices, Variable[] indVar, int i)
        {
            var expr = new ExpressionBuilder();
            // A one-dimensional read gets just a parenthesized index with no make_int wrapper.
            if (num_dims > 1) expr.AppendFormat("make_int{0}", (num_dims < 4) ? num_dims.ToString() : "N");

            for (int j = 0; j < indices.Length; ++j)
            {
                expr.Append((j != 0) ? "," : "(");
                if (indices[j].is_vec_of_length(1)) expr.Append(indVar[j]);
                else
                {
                    if (indVar[j].mtx_constant != null)
                    {
                        expr.Append((int)indVar[j].mtx_constant[i]);
                    }
                    else
                    {
                        // The vector index is read once per element, so its variable is protected
                        // from elimination while these reads still refer to it.
                        indVar[j].flags |= VariableFlags.ProtectElimination;
                        var num = GetVariable(EmitConstant(i));
                        if (indices[j].type == KTypeId.vec) expr.Append(GetVectorIndexer(indVar[j], num, IndexerTypes.Get));
                        else if (indices[j].type == KTypeId.mat) expr.Append(GetVectorIndexer(indVar[j], num, IndexerTypes.Get));
                        else throw new NotSupportedException("Indexing of a slice indexer - the operation is not supported in this context!");
                    }
                }
            }
            expr.Append(")");

            return new VectorConstrExpression(expr.ToExpression(), num_dims);
        }

        /// <summary>
        /// Builds the start coordinate for a contiguous slice. All indices except the last are
        /// copied, and the last is replaced by its first element. For example, (r, 3:6) gives
        /// make_int2(r, 3), and a lone index gives just the start value.
        /// </summary>
        protected Expression MakeSequentialSliceIndex(int num_dims, KRef[] indices, Variable[] indVar)
        {
            var expr = new ExpressionBuilder();
            if (indices.Length > 1)
            {
                expr.AppendFormat("make_int{0}", (num_dims < 4) ? num_dims.ToString() : "N");
                for (int j = 0; j < indices.Length - 1; ++j)
                {
                    expr.Append((j != 0) ? "," : "(");
                    expr.Append(indVar[j]);
                }
                expr.Append(", ");
            }

            var last = Utils_II.Last(indVar);
            if (last.mtx_constant != null)
            {
                // A constant sequence supplies its start directly; otherwise element 0 is read at
                // run time.
                int numel_value = (int)last.mtx_constant[0];
                expr.Append(numel_value);
            }
            else
            {
                var num = EmitMatrixElementRead(last.data, new KRef[] { EmitConstant(0) });
                expr.Append("{0}", new VariableRefExpression(GetVariable(num)));
            }

            if (indices.Length > 1) expr.Append(")");
            // The tuple is marked free of side effects only when every index variable is, which
            // lets later passes reorder or reuse it.
            if (indVar.All(v => v.HasNoSideEffects))
                expr.flags |= ExpressionFlags.HasNoSideEffects;
            return new VectorConstrExpression(expr.ToExpression(), num_dims);
        }

        /// <summary>
        /// True when the values are consecutive integers from the first one: [4,5,6] passes, [4,6]
        /// fails, and a single element always passes.
        /// </summary>
        protected static bool IsSequence(Matrix matrix)
        {
            int start = (int)matrix[0];
            for (int i = 1; i < matrix.numel; ++i)
                if ((int)matrix[i] != start + i) return false;
            return true;
        }

        public KRef EmitVariableWrite(KRefId varid, KRef value)
        {
            var var = variables[varid];
            var value_var = GetVariable(value);
            // Plain reassignment of an existing variable, followed by resetting the facts recorded
            // about it.
            AddAssignmentStatement(var, ExpressionFlags.HasNoSideEffects, "{0}", value_var);
            // The stored value is now a runtime result, so any constant or constant matrix
            // recorded for the variable no longer holds.
            var.constant = null;
            var.mtx_constant = null;
            var.is_assigned_twiceormore = true;
            // The linear-sequence flag follows the assigned value, so later slice reads can still
            // choose the contiguous path.
            var.is_linear_sequence = value_var.is_linear_sequence;
            // Once written inside the function, the variable no longer carries the out modifier.
            var.data.modifiers &= ~FA.@out;
            return var.data;
        }
    }
}
