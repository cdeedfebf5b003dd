/*
 * Turns in-place assignments such as +=, min, max, exchange and compare-and-swap into CUDA source
 * statements for the kernel function being generated. This applies both to whole variables and to
 * single matrix or vector elements. Each emitter turns its operands into Variables, calls
 * OnVariableWrite on a matrix before writing to it, and appends one statement through
 * AddAssignmentStatement or AddAtomicOperationStatement. It returns the KRef that later code uses
 * as the value of the expression. Targets flagged as a memory reference or closure argument are
 * updated through an atomic device function, whose name and operand count come from
 * GetAtomicOperationName and GetAtomicOperationNumArgs; all other targets get plain
 * compound-assignment code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Computations;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator
    {
        /// <summary>
        /// Emits `var op= value` for a whole variable. refvalue is read only for compare-and-swap,
        /// where it is the value to compare against. The non-atomic path returns the updated
        /// variable itself. The atomic path returns a new temporary that holds the result of the
        /// atomic call.
        /// </summary>
        public KRef EmitVariableInplaceOperation(KRefId varid, KRef value, KRef refvalue, OperatorTypes op)
        {
            var variable = variables[varid];
            var other = GetVariable(value);
            // A memory reference or closure argument may be shared with other threads, so it must
            // be updated atomically; any other variable is updated with plain code.
            var isatomic = (variable.flags & VariableFlags.IsMemoryReference) > 0 || (variable.flags & VariableFlags.IsClosureArg) > 0;
            
            if (!isatomic)
            {
                #region Nonatomic Implementation 
                // Each case writes the statement in place; the variable keeps the name it already
                // has, and no temporary is created.
                switch (op)
                {
                    case OperatorTypes.OP_ADD_ASSIGN:
                        // Example: for a local x and value v, this emits `x += v`; {0} is the
                        // variable and {1} the operand.
                        AddAtomicOperationStatement("{0} += {1}", variable, other);
                        break;
                    case OperatorTypes.OP_SUB_ASSIGN:
                        AddAtomicOperationStatement("{0} -= {1}", variable, other);
                        break;
                    case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                        AddAtomicOperationStatement("{0} *= {1}", variable, other);
                        break;
                    case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                        AddAtomicOperationStatement("{0} /= {1}", variable, other);
                        break;
                    case OperatorTypes.OP_PW_POW_ASSIGN:
                        // CUDA has no compound power operator, so the variable is reassigned to
                        // pow of itself and the operand.
                        AddAtomicOperationStatement("{0} = pow({0},{1})", variable, other);
                        break;
                    case OperatorTypes.OP_XOR_ASSIGN:
                        AddAtomicOperationStatement("{0} ^= {1}", variable, other);
                        break;
                    case OperatorTypes.OP_AND_ASSIGN:
                        AddAtomicOperationStatement("{0} &= {1}", variable, other);
                        break;
                    case OperatorTypes.OP_OR_ASSIGN:
                        AddAtomicOperationStatement("{0} |= {1}", variable, other);
                        break;
                    case OperatorTypes.OP_MIN_ASSIGN:
                        // Min and max likewise become a reassignment through the min and max
                        // device functions.
                        AddAtomicOperationStatement("{0} = min({0},{1})", variable, other);
                        break;
                    case OperatorTypes.OP_MAX_ASSIGN:
                        AddAtomicOperationStatement("{0} = max({0},{1})", variable, other);
                        break;
                    case OperatorTypes.OP_MULTIPLY_ASSIGN:
                        // A matrix multiplied by a scalar is the same as a pointwise multiply, so
                        // only a scalar right-hand side is redirected to the `*=` case; any other
                        // operand throws.
                        if(other.data.is_scalar())
                            goto case OperatorTypes.OP_PW_MULTIPLY_ASSIGN;
                        throw new KernelFunctionGeneratorException("Inplace multiplication operation is currently not supported! Did you intend to use a pointwise operation .*= ?");
                    case OperatorTypes.OP_DIVIDE_ASSIGN:
                        // Division by a scalar is also pointwise, so it reuses the `/=` case; any
                        // other divisor throws.
                        if(other.data.is_scalar())
                            goto case OperatorTypes.OP_PW_DIVIDE_ASSIGN;
                        throw new KernelFunctionGeneratorException("Inplace division operation is currently not supported! Did you intend to use a pointwise operation ./= ?");
                    case OperatorTypes.OP_POW_ASSIGN:
                        // Power is redirected only when both sides are scalars, because a matrix
                        // power is not pointwise.
                        if (variable.data.is_scalar() && other.data.is_scalar())
                            goto case OperatorTypes.OP_PW_POW_ASSIGN;
                        throw new KernelFunctionGeneratorException("Inplace power operation is currently not supported! Did you intend to use a pointwise operation .^= ?");                    
                    case OperatorTypes.OP_EXCHANGE:
                        // The variable is passed by address, so inplaceExch can store the new
                        // value into it.
                        AddAtomicOperationStatement("inplaceExch(&{0}, {1})", variable, other);
                        break;
                    case OperatorTypes.OP_COMPAREEXCHANGE:
                        // {1} is the comparand taken from refvalue and {2} is the new value. This
                        // order matches the atomic compare-and-swap call emitted in the atomic
                        // path.
                        AddAtomicOperationStatement("inplaceCAS(&{0}, {1}, {2})", variable, GetVariable(refvalue), other);
                        break;    
                }
                #endregion
            }
            else
            {                
                #region Atomics
                // The name is looked up before the integer check. Any operator without an atomic
                // counterpart therefore throws here, whatever its type.
                var atomicopstr = GetAtomicOperationName(op);
                
                // For iscalar variables only the listed arithmetic, min/max and bitwise operators
                // pass. Power, exchange, compare-and-swap and plain assignment are rejected for
                // integers.
                if (variable.data.type == KTypeId.iscalar)
                {
                    // supported operations for integers
                    if (op != OperatorTypes.OP_ADD_ASSIGN && op != OperatorTypes.OP_SUB_ASSIGN
                        && op != OperatorTypes.OP_MIN_ASSIGN && op != OperatorTypes.OP_MAX_ASSIGN
                        && op != OperatorTypes.OP_MULTIPLY_ASSIGN && op != OperatorTypes.OP_DIVIDE_ASSIGN
                        && op != OperatorTypes.OP_AND_ASSIGN && op != OperatorTypes.OP_OR_ASSIGN
                        && op != OperatorTypes.OP_XOR_ASSIGN)
                        throw new KernelFunctionGeneratorException("Atomic operation `{0}` is not supported yet for integer data types!", op.ToCustomString());
                }

                Variable var;
                // Compare-and-swap takes three operands: the target's address, the comparand from
                // refvalue, and the new value. Every other atomic takes only the address and the
                // operand.
                if (op == OperatorTypes.OP_COMPAREEXCHANGE)
                {
                    // create a temporary variable to hold the value after the assignment
                    var = CreateVariable(variable.data, null, true);
                    // mark the source variable as protected 
                    variable.flags |= VariableFlags.IsProtected;

                    // e = atomicCas(&var, refvalue, value)
                    AddAssignmentStatement(var, "{0}(&{1}, {2}, {3})", atomicopstr, variable, GetVariable(refvalue), other);
                    // The temporary holds the value the atomic call returns. Returning here also
                    // skips the constant reset below, which only the non-atomic path reaches.
                    return var.data; // early returning
                }
                else
                {
                    // create a temporary variable to hold the value after the assignment
                    var = CreateVariable(variable.data, null, true);
                    // mark the source variable as protected 
                    variable.flags |= VariableFlags.IsProtected;

                    // e = op(&var, value)
                    AddAssignmentStatement(var, "{0}(&{1}, {2})", atomicopstr, variable, other);
                    // Callers receive the temporary rather than the variable, because the variable
                    // can be changed by other threads at any time.
                    return var.data; // early returning
                }                    
                #endregion
            }

            // there was no reference on the left hand side, so the constants have been lost...
            variable.constant = null;
            // mtx_constant is cleared as well as constant, so no later step folds in a value
            // recorded before this update.
            variable.mtx_constant = null;
            // The non-atomic update changed the variable in place, so its own KRef is now the
            // result.
            return variable.data;
        }
        /// <summary>
        /// Emits a store of value into matrix(indices) and returns a temporary of the element type
        /// that receives the result of the setter call. Extra trailing indices are dropped. Fewer
        /// indices than the matrix rank throws.
        /// </summary>
        public virtual KRef EmitMatrixElementWrite(KRef matrix, KRef[] indices, KRefId value)
        {
            // special case vector element getting
            if (indices.Length == 1)
            {
                // A single index on a vecX, ivecX or cvecX uses the direct vector indexer,
                // whatever rank check follows.
                if (matrix.type == KTypeId.vecX || matrix.type == KTypeId.ivecX || matrix.type == KTypeId.cvecX)
                {
                    var matvar = GetVariable(matrix);
                    var idx = GetVariable(indices[0]);
                    var val = GetVariable(value);
                    // The temporary is created before the write statement so the write can be
                    // emitted as its assignment.
                    var res = CreateVariable(matrix.get_elem_type(), null, true);

                    // OnVariableWrite is called before the statement is emitted, so the write is
                    // registered against matvar when the statement is added.
                    OnVariableWrite(matvar);
                    AddAssignmentStatement(res, GetVectorIndexer(matvar, idx, IndexerTypes.Set, val));
                    return res.data;
                }
            }
                
            // Only an index count equal to the rank reaches the general path; counts larger than
            // the rank are handled after this block.
            if (matrix.num_dims == indices.Length)
            {                                
                var resvart = matrix.get_elem_type();
                var matvar = GetVariable(matrix);
                var res = CreateVariable(resvart, null, true);
                var val = GetVariable(value);
                var idxs = new Variable[indices.Length];
                
                for(int i = 0; i < idxs.Length; ++i)
                    idxs[i] = GetVariable(indices[i]);

                OnVariableWrite(matvar);                

                // Surface stores are used only when the target platform has the Default bit set
                // and the matrix carries a hardware texture modifier. Otherwise the setter path
                // below is taken.
                if (((int)platformTarget & (int)PlatformTargets.Default) > 0 &&  // this is a parallel platform
                    (matrix.modifiers & AccessModifiers.hwtex_any) > 0) // use hardware texture mapping
                {
                    // Surfaces are bound only to kernel input parameters. A local matrix, or any
                    // parameter outside a kernel function, is rejected.
                    if ((matvar.flags & VariableFlags.IsInputArg) == 0 ||
                        functionType != FunctionTypes.KernelFunction) // for now: check also that this is a kernel arg
                        throw new KernelFunctionGeneratorException("Matrix element read: hardware texture mapping is only allowed on kernel function parameters!");

                    // check if we need to convert anything
                    Expression convexpr = new VariableRefExpression(val);
                    // Integer elements are stored unchanged. Floating elements have their
                    // precision bits cleared and then set to match the surface format chosen
                    // below.
                    if (!resvart.precision.HasFlag(QTypeInfo.Flags.Integer))
                    {
                        resvart.precision &= ~QTypeInfo.Flags.Float_PrecisionMask;                        
                        // With 16-bit surface writes, the value is rounded to half with
                        // __float2half_rn and the element type becomes half, so sizeof in the byte
                        // offset uses 2-byte elements.
                        if (generate16bitSurfWrites)
                        {
                            resvart.precision |= QTypeInfo.Flags.Float_Half;
                            convexpr = new ParametricExpression("__float2half_rn({0})", convexpr);
                        }
                        else if (typeEnvironment.ScalarType == ScalarTypes.Single)
                        {
                            // For single-precision programs the value is cast to float with
                            // autocast. In any other case the precision bits stay cleared and the
                            // value is stored as is.
                            resvart.precision |= QTypeInfo.Flags.Float_Single;
                            convexpr = new ParametricExpression("autocast<float>({0})", convexpr);
                        }
                    }

                    var surfname = new ConstantExpr<string>(MakeSurfaceName(matvar));
                    // This type name is computed after the precision change, so the sizeof in the
                    // offset matches the converted element width.
                    var typename = new ConstantExpr<string>(TranslateTypeName(resvart, TypeConverter, true));

                    // Surface calls take x first, as a byte offset, so the indices are passed in
                    // reverse order. Example: 2D element (i, j) becomes `surf2Dwrite(v, surf, j *
                    // sizeof(T), i, cudaBoundaryModeZero)`. The zero boundary mode drops
                    // out-of-range stores instead of failing.
                    switch (matrix.num_dims)
                    {
                        // DisableSubstitution keeps the store as a statement of its own, so the
                        // write is not folded into the expressions that use res.
                        case 1: AddAssignmentStatement(res, ExpressionFlags.DisableSubstitution, "surf1Dwrite({0}, {1}, {2} * sizeof({3}), cudaBoundaryModeZero)", convexpr, surfname, idxs[0], typename); break;
                        case 2: AddAssignmentStatement(res, ExpressionFlags.DisableSubstitution, "surf2Dwrite({0}, {1}, {2} * sizeof({4}), {3}, cudaBoundaryModeZero)", convexpr, surfname, idxs[1], idxs[0], typename); break;
                        case 3: AddAssignmentStatement(res, ExpressionFlags.DisableSubstitution, "surf3Dwrite({0}, {1}, {2} * sizeof({5}), {3}, {4}, cudaBoundaryModeZero)", convexpr, surfname, idxs[2], idxs[1], idxs[0], typename); break;
                        // Surfaces have at most three dimensions, so a rank above 3 cannot be
                        // expressed here.
                        default: throw new KernelFunctionGeneratorException("The hardware texturing unit only supports up to 3 dimensions!");
                    }
                    return res.data;
                }
                else
                {
                    // depending on the number of dimensions
                    // use vector extensions                   
                    switch (matrix.num_dims)
                    {
                        case 1:
                            AddAssignmentStatement(res, "{0}({1}, {2}, {3})",
                                GetSetterName(matvar.data.modifiers, 1, matvar.data.get_elem_type()), matvar, idxs[0], val);
                            break;
                        case 2:
                            AddAssignmentStatement(res, "{0}({1}, make_int2({2}, {3}), {4})",
                                GetSetterName(matvar.data.modifiers, 2, matvar.data.get_elem_type()), matvar, idxs[0], idxs[1], val);
                            break;
                        case 3:
                            AddAssignmentStatement(res, "{0}({1}, make_int3({2}, {3}, {4}), {5})",
                                GetSetterName(matvar.data.modifiers, 3, matvar.data.get_elem_type()), matvar, idxs[0], idxs[1], idxs[2], val);
                            break;
                        default:
                            // Ranks above 3 build their format string at run time. The index
                            // placeholders start at 2, because 0 is the setter and 1 is the
                            // matrix.
                            var exprstr = new StringBuilder();
                            exprstr.Append("{0}({1}, make_intN(");

                            for (int i = 0; i < matrix.num_dims; ++i)
                            {
                                if (i > 0)
                                    exprstr.Append(", ");
                                exprstr.AppendFormat("{{{0}}}", i + 2);
                            }
                            // Example for rank 4: the result is `{0}({1}, make_intN({2}, {3}, {4},
                            // {5}), {6})`, and the list below supplies setter, matrix, four
                            // indices and value in exactly that order.
                            exprstr.AppendFormat("), {{{0}}})", matrix.num_dims + 2);

                            var exprParams = new List<Expression>();
                            exprParams.Add(GetSetterName(matvar.data.modifiers, matrix.num_dims, matvar.data.get_elem_type()));
                            exprParams.Add(matvar);
                            exprParams.AddRange(idxs.Select(t => (Expression)t));
                            exprParams.Add(val);

                            AddAssignmentStatement(res, exprstr.ToString(), exprParams.ToArray());
                            break;
                    }
                    return res.data;
                }                
            }
            // Indices beyond the rank are cut off and the call repeats with exactly num_dims of
            // them. Example: a 2D matrix written with (i, j, k) is written at (i, j).
            if (indices.Length > matrix.num_dims)
                return EmitMatrixElementWrite(matrix, indices.Subarray(0, matrix.num_dims), value);

            throw new KernelFunctionGeneratorException("Matrix element write: wrong arguments!");
        }

        /// <summary>
        /// Emits an in-place operation on one matrix or vector element and returns a temporary
        /// holding the result. refvalue is the comparand for compare-and-swap; when it is
        /// undefined, the operand value is used in its place.
        /// </summary>
        public virtual KRef EmitMatrixElementInplaceOperation(KRef matrix, KRef[] indices, KRefId value, KRefId refvalue, OperatorTypes op)
        {
            // special case vector element accessing
            if (indices.Length == 1 && matrix.is_vecX())
            {
                var matvar = GetVariable(matrix);
                var idx = GetVariable(indices[0]);
                var val = GetVariable(value);
                // Defaulting refval to val gives every format below a third operand even for
                // two-operand operators; those formats simply do not reference it.
                var refval = refvalue.id != KRefId.Undefined.id ? GetVariable(refvalue) : val;
                var res = CreateVariable(matrix.get_elem_type(), null, true);
                // The same atomicity rule as for whole variables: memory references and closure
                // arguments may be shared between threads.
                var isatomic = matvar.flags.HasFlag(VariableFlags.IsMemoryReference) || matvar.flags.HasFlag(VariableFlags.IsClosureArg);
                
                OnVariableWrite(matvar);                

                if (isatomic)
                {
                    var atomicopstr = GetAtomicOperationName(op);
                    var numargs = GetAtomicOperationNumArgs(op);

                    // Only compare-and-swap has three operands. The element is reached through a
                    // reference cast to its CUDA type and passed by address, with the comparand
                    // placed before the new value. Example: `_atomicCAS(&(T&)v[i], r, x)`.
                    if(numargs != 2)
                        AddAssignmentStatement(res, "{0}(&({1}&){2}, {4}, {3})", atomicopstr, TranslateTypeName(res.data, TypeConverter, true), GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val, refval);
                    else
                        AddAssignmentStatement(res, "{0}(&({1}&){2}, {3})", atomicopstr, TranslateTypeName(res.data, TypeConverter, true), GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                }
                else
                {
                    // Without atomics the element reference is updated with a compound operator.
                    // The matrix and pointwise forms of multiply, divide and power share a case,
                    // because for a single element they are the same operation.
                    switch (op)
                    {
                        case OperatorTypes.OP_ADD_ASSIGN:
                            AddAssignmentStatement(res, "{0}+={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_SUB_ASSIGN:
                            AddAssignmentStatement(res, "{0}-={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_MULTIPLY_ASSIGN:
                        case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                            AddAssignmentStatement(res, "{0}*={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_DIVIDE_ASSIGN:
                        case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                            AddAssignmentStatement(res, "{0}/={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_POW_ASSIGN:
                        case OperatorTypes.OP_PW_POW_ASSIGN:
                            AddAssignmentStatement(res, "{0}=pow({0},{1})", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_XOR_ASSIGN:
                            // Bitwise operators and min/max are not defined for complex elements,
                            // so a cvec target throws.
                            if (matrix.type == KTypeId.cvec) throw new NotSupportedException();
                            AddAssignmentStatement(res, "{0}^={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_AND_ASSIGN:
                            if (matrix.type == KTypeId.cvec) throw new NotSupportedException();
                            AddAssignmentStatement(res, "{0}&={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_OR_ASSIGN:
                            if (matrix.type == KTypeId.cvec) throw new NotSupportedException();
                            AddAssignmentStatement(res, "{0}|={1}", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_MIN_ASSIGN:
                            if (matrix.type == KTypeId.cvec) throw new NotSupportedException();
                            AddAssignmentStatement(res, "{0}=min({0},{1})", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        case OperatorTypes.OP_MAX_ASSIGN:
                            if (matrix.type == KTypeId.cvec) throw new NotSupportedException();
                            AddAssignmentStatement(res, "{0}=max({0},{1})", GetVectorIndexer(matvar, idx, IndexerTypes.Ref), val);
                            break;
                        default:
                            // Exchange and compare-and-swap have no non-atomic element form here,
                            // so they throw along with any other operator not listed.
                            throw new NotSupportedException();
                    }
                }
                // The element is read and written in one go: users take the result, not the operation again.
                res.definition.expr.SetDisableSubstitution();
                return res.data;
            }
               
            // In the general path every operator goes through an atomic setter, whether or not the
            // matrix is a memory reference.
            if (matrix.num_dims == indices.Length)
            {
                var resvart = matrix.get_elem_type();
                var matvar = GetVariable(matrix);
                var res = CreateVariable(resvart, null, true);
                var val = GetVariable(value);
                var refval = refvalue.id != KRefId.Undefined.id ? GetVariable(refvalue) : val;
                var idxs = new Variable[indices.Length];
                bool intidx = true;
                
                for (int i = 0; i < idxs.Length; ++i)
                {
                    idxs[i] = GetVariable(indices[i]);
                    intidx &= idxs[i].data.is_integer();
                }

                // Surface memory cannot take atomic updates, so matrices with any hardware texture
                // modifier are rejected before anything is emitted.
                if(matvar.data.modifiers.HasFlag(AccessModifiers.hwtex_any) || matvar.data.modifiers.HasFlag(AccessModifiers.hwtex_linear))
                    throw new KernelFunctionGeneratorException("The variable of type `{0}`, but the hardware texturing unit does not support atomic operations!", matvar.data.type_info.ToString());

                OnVariableWrite(matvar);
                
                // GetAtomicOperationName throws for operators without an atomic form. This happens
                // only after OnVariableWrite has already run.
                var atomicopstr = GetAtomicOperationName(op);
                var numargs = GetAtomicOperationNumArgs(op);
                var resvartstr = TranslateTypeName(resvart, TypeConverter, true, true);

                switch (matrix.num_dims)
                {
                    // The atomic setter is a template on the modifier suffix, the element type and
                    // the atomic function name. In 1D the index is cast to int. As for vectors, a
                    // three-operand call passes refval before val.
                    case 1:                        
                        if(numargs != 2)
                            AddAssignmentStatement(res, "({0}<{7}, {6}, {1}>({2}, int({3}), {5}, {4}))",
                                GetAtomicSetterName(matvar.data.modifiers, 1), atomicopstr, matvar, idxs[0], val, refval, resvartstr, GetModifierSuffix(matvar.data.modifiers));
                        else
                            AddAssignmentStatement(res, "({0}<{6}, {5}, {1}>({2}, int({3}), {4}))",
                                GetAtomicSetterName(matvar.data.modifiers, 1), atomicopstr, matvar, idxs[0], val, resvartstr, GetModifierSuffix(matvar.data.modifiers));
                        break;
                    case 2:
                        // Example for compare-and-swap on element (i, j): `setter<S, T,
                        // _atomicCAS>(m, make_int2(i, j), r, x)`.
                        if (numargs != 2)
                            AddAssignmentStatement(res, "({0}<{8}, {7}, {1}>({2}, make_int2({3}, {4}), {6}, {5}))",
                                GetAtomicSetterName(matvar.data.modifiers, 2), atomicopstr, matvar, idxs[0], idxs[1], val, refval, resvartstr, GetModifierSuffix(matvar.data.modifiers));
                        else
                            AddAssignmentStatement(res, "({0}<{7}, {6}, {1}>({2}, make_int2({3}, {4}), {5}))",
                                GetAtomicSetterName(matvar.data.modifiers, 2), atomicopstr, matvar, idxs[0], idxs[1], val, resvartstr, GetModifierSuffix(matvar.data.modifiers));
                        break;
                    case 3:
                        if (numargs != 2)
                            AddAssignmentStatement(res, "({0}<{9}, {8}, {1}>({2}, make_int3({3}, {4}, {5}), {7}, {6}))",
                                GetAtomicSetterName(matvar.data.modifiers, 3), atomicopstr, matvar, idxs[0], idxs[1], idxs[2], val, refval, resvartstr, GetModifierSuffix(matvar.data.modifiers));
                        else
                            AddAssignmentStatement(res, "({0}<{8}, {7}, {1}>({2}, make_int3({3}, {4}, {5}), {6}))",
                                GetAtomicSetterName(matvar.data.modifiers, 3), atomicopstr, matvar, idxs[0], idxs[1], idxs[2], val, resvartstr, GetModifierSuffix(matvar.data.modifiers));
                        break;
                    default:
                        // Above rank 3 the template also takes the rank as a fourth argument, and
                        // the index placeholders start at 6 after setter, suffix, type, rank,
                        // operator and matrix.
                        var exprstr = new StringBuilder();
                        exprstr.Append("({0}<{1}, {2}, {3}, {4}>({5}, make_intN(");

                        for (int i = 0; i < matrix.num_dims; ++i)
                        {
                            if (i > 0)
                                exprstr.Append(", ");
                            exprstr.AppendFormat("{{{0}}}", i + 6);
                        }
                        // Example for rank 4: a two-operand call ends with `{10}`, the value. A
                        // compare-and-swap ends with `{10}, {11}`, filled by refval and then val
                        // from the list below.
                        if (numargs == 2)
                            exprstr.AppendFormat("), {{{0}}}))", matrix.num_dims + 6);
                        else 
                            exprstr.AppendFormat("), {{{0}}}, {{{1}}}))", matrix.num_dims + 6, matrix.num_dims + 7);

                        var exprParams = new List<Expression>();
                        exprParams.Add(GetAtomicSetterName(matvar.data.modifiers, matrix.num_dims));
                        exprParams.Add(GetModifierSuffix(matvar.data.modifiers));
                        exprParams.Add(resvartstr);
                        exprParams.Add(matrix.num_dims);
                        exprParams.Add(atomicopstr);
                        exprParams.Add(matvar);
                        exprParams.AddRange(idxs.Select(t => (Expression)t));
                        
                        // The comparand is added before the value so the list order matches the
                        // placeholder order built above.
                        if (numargs == 3)
                            exprParams.Add(refval);
                        exprParams.Add(val);

                        AddAssignmentStatement(res, exprstr.ToString(), exprParams.ToArray());
                        break;
                }
                // The element is read and written in one go: users take the result, not the operation again.
                res.definition.expr.SetDisableSubstitution();
                return res.data;
            }
            // Extra trailing indices are dropped, as in EmitMatrixElementWrite, and the call
            // repeats with the truncated array.
            if (indices.Length > matrix.num_dims)
                return EmitMatrixElementInplaceOperation(matrix, indices.Subarray(0, matrix.num_dims), value, refvalue, op);

            throw new KernelFunctionGeneratorException("Matrix element inplace operation: wrong arguments!");
        }

        /// <summary>
        /// Gives the number of operands an atomic call takes, including the target address. Only
        /// compare-and-swap needs the additional comparand.
        /// </summary>
        protected int GetAtomicOperationNumArgs(OperatorTypes op)
        {
            switch (op)
            {
                case OperatorTypes.OP_COMPAREEXCHANGE: return 3;
                default: return 2;
            }
        }

        /// <summary>
        /// Maps an in-place operator to the CUDA device function that performs it atomically.
        /// Matrix and pointwise variants of multiply, divide and power map to the same function.
        /// </summary>
        protected string GetAtomicOperationName(OperatorTypes op)
        {
            string atomicfuncname;
            switch (op)
            {
                case OperatorTypes.OP_ADD_ASSIGN:
                    atomicfuncname = "_atomicAdd";
                    break;
                case OperatorTypes.OP_SUB_ASSIGN:
                    atomicfuncname = "_atomicSub";
                    break;
                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                case OperatorTypes.OP_MULTIPLY_ASSIGN:
                    atomicfuncname = "_atomicMul";
                    break;
                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                case OperatorTypes.OP_DIVIDE_ASSIGN:
                    atomicfuncname = "_atomicDiv";
                    break;
                case OperatorTypes.OP_PW_POW_ASSIGN:
                case OperatorTypes.OP_POW_ASSIGN:
                    atomicfuncname = "_atomicPow";
                    break;
                case OperatorTypes.OP_XOR_ASSIGN:
                    atomicfuncname = "_atomicXor";
                    break;
                case OperatorTypes.OP_AND_ASSIGN:
                    atomicfuncname = "_atomicAnd";
                    break;
                case OperatorTypes.OP_OR_ASSIGN:
                    atomicfuncname = "_atomicOr";
                    break;
                case OperatorTypes.OP_MIN_ASSIGN:
                    atomicfuncname = "_atomicMin";
                    break;
                case OperatorTypes.OP_MAX_ASSIGN:
                    atomicfuncname = "_atomicMax";
                    break;
                // Atomic assignment is the only mapping with side effects. It shows a performance
                // hint and sets useDynamicMem, so just looking up this name changes the
                // generator's state.
                case OperatorTypes.OP_ASSIGN:
                    atomicfuncname = "atomicSet";
                    ShowDynamicMemoryPerformanceHint("atomic assignment");
                    useDynamicMem = true;
                    break;
                case OperatorTypes.OP_EXCHANGE:
                    atomicfuncname = "_atomicExch";
                    break;
                case OperatorTypes.OP_COMPAREEXCHANGE:
                    atomicfuncname = "_atomicCAS";
                    break;
                default:
                    // Any operator not mapped above, for example one without an assignment form,
                    // ends code generation with this error.
                    throw new KernelFunctionGeneratorException("Atomic operation currently not supported!");
            }
            return atomicfuncname;
        }
    }
}
