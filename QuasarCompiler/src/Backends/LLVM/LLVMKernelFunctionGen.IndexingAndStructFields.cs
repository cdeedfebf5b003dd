/*
 * Emits code for indexed access into matrices and fixed-length vectors, for reading, writing and
 * atomically updating struct fields, and for unary operators in kernel functions. All code is
 * built on the stack-style generator `gen`: operands are pushed, each operation consumes them and
 * leaves its result, and `Pop` takes the final value. Index handling runs in a set order: indices
 * are converted to integers, `EmitIndexBoundaryHandling` builds a bounds condition or remaps the
 * indices in place, and `EmitIndexCalculation` then folds them into one flat offset. Matrix sizes
 * are read from the matrix value's struct fields, while vecX lengths are emitted as compile-time
 * constants.
 */
using System;
using System.Linq;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.Backends.LLVM;
using Quasar.Computations.Math;

using LLVM.Generated;
using LLVMCore = LLVM.Generated.Core;
using LLVMTransforms = LLVM.Generated.Transforms;

namespace Quasar.Compiler.Backends.LLVM
{
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Emits the index boundary handling for matrix load and store operations. 
        /// Returns a conditional value ref that designates if the given index conforms to the access modifiers.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="indexRefs"></param>
        private LLVMCore.ValueRef EmitIndexBoundaryHandling(KRef matrix, Ref[] indexRefs)
        {
            // Only the access-flag bits matter here. Both switches below compare the masked value
            // for exact equality, so a combination of several flags matches no case and gets
            // neither bounds checking nor index rewriting.
            var modifiers = matrix.modifiers & AccessModifiers.access_flags;
            bool checkBounds;

            // checked, none and safe produce a bounds condition. circular, mirror and clamped
            // instead remap the index in the second loop, so out-of-range values are mapped back
            // into range rather than tested.
            switch (modifiers)
            {
                // dirichlet
                case AccessModifiers.@checked:
                case AccessModifiers.none:
                case AccessModifiers.safe:
                    checkBounds = true;
                    break;

                // do nothing
                default:
                    checkBounds = false;
                    break;
            }

            // Stays null when no check is wanted or when every index is null, and that null is
            // what the caller receives as the condition.
            LLVMCore.ValueRef cond = null;
            if (checkBounds)
            {
                // True until the first index has been tested. From the second index on, the new
                // per-dimension test is ANDed with the running result already on the stack, so one
                // combined boolean remains: for two indices, bnds0 and then bnds1 AND bnds0.
                bool success = true;
                for (int i = 0; i < indexRefs.Length; i++ )
                {
                    // A null index marks a dimension that is not tested, such as the slice
                    // dimension that EmitMatrixSliceInplaceOperation clears before calling here.
                    if (indexRefs[i] == null)
                        continue;

                    Contract(indexRefs[i].data.type == KTypeId.iscalar, "Index {0} should be integer!", i);

                    var idx = indexRefs[i];
                    
                    // { idx >= 0 }
                    idx.pushTo(gen);
                    gen.constInt(0);
                    gen.opLogical(OperatorTypes.OP_GREATEROREQ);
                    gen.name(String.Format("lower{0}", i));

                    // { idx < numel }
                    idx.pushTo(gen);
                    // The upper bound is the size of dimension i, so each index is compared with
                    // its own dimension's extent, not with the total element count.
                    EmitMatrixSizeN(matrix, i);
                    gen.opLogical(OperatorTypes.OP_LESS);
                    gen.name(String.Format("upper{0}", i));

                    // { idx >= 0 && idx < numel }
                    gen.opLogical(OperatorTypes.OP_LOG_AND);
                    gen.name(String.Format("bnds{0}", i));

                    if(!success)
                        gen.opLogical(OperatorTypes.OP_LOG_AND);

                    success = false;
                }
                
                // False here means at least one index was tested and its combined condition is on
                // the stack.
                if (success == false)
                {
                    gen.name("bndschk");
                    // For the checked modifier the condition is kept as cond, and an OutOfBounds
                    // error call is emitted with the matrix data pointer (as a void pointer) and
                    // the pointer size as arguments. The other modifiers just pop the condition
                    // and leave the branching to the caller.
                    if (modifiers == AccessModifiers.@checked)
                    {
                        cond = gen.tag();
                        EmitMatrixDataPtr(matrix);
                        gen.bitCast(gen.pvoid_TYPE);
                        gen.constInt((int)gen.pointer_SIZE);
                        EmitError(ErrorCodes.OutOfBounds, true);
                    }
                    else
                    {
                        cond = gen.Pop();
                    }
                }
            }

            // Second pass: rewrites entries of the caller's array in place, so later calls such as
            // EmitIndexCalculation see the remapped indices. Modifiers with no case here leave the
            // indices unchanged.
            for(int i=0; i < indexRefs.Length; i++)
            {
                if (indexRefs[i] == null)
                    continue;

                Contract(indexRefs[i].data.type == KTypeId.iscalar, "Index {0} should be integer!", i);

                switch (modifiers)
                {
                    // periodic
                    case AccessModifiers.circular: 
                        indexRefs[i].pushTo(gen);
                        EmitMatrixSizeN(matrix, i);
                        // periodize takes the index and the dimension size from the stack and
                        // leaves the remapped index.
                        gen.func.periodize();

                        indexRefs[i] = GetRef(MakeRef(indexRefs[i].data, gen.Pop()));
                        break;
                                        
                    // mirror
                    case AccessModifiers.mirror:
                        indexRefs[i].pushTo(gen);
                        EmitMatrixSizeN(matrix, i);
                        gen.func.mirror_ext();

                        indexRefs[i] = GetRef(MakeRef(indexRefs[i].data, gen.Pop()));
                        break;

                    // clamp
                    case AccessModifiers.clamped:
                        indexRefs[i].pushTo(gen);
                        EmitMatrixSizeN(matrix, i);
                        // clamp receives the index and size minus one, the largest valid index;
                        // for a dimension of size 5 the second argument is 4.
                        gen.constInt(1); 
                        gen.opInt(OperatorTypes.OP_SUB);
                        gen.func.clamp();

                        indexRefs[i] = GetRef(MakeRef(indexRefs[i].data, gen.Pop()));
                        break;
                }
            }

            return cond;
        }

        /// <summary>
        /// Emits the index calculation for the assumed column-major indexing
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="indexRefs"></param>
        private void EmitIndexCalculation(KRef matrix, Ref[] indexRefs)
        {

            GetRef(matrix);

            // Builds the flat offset Horner-style: each index is added to the running total, which
            // is then multiplied by the next dimension's size, and the last index is added without
            // a multiply. For sizes [3,4,5] and indices (1,2,3): ((1·4)+2)·5+3 = 33. A null index
            // counts as 0.
            for (var i = 0; i < matrix.num_dims; i++)
            {
                if (indexRefs[i] == null)
                {
                    gen.constInt(0);
                }
                else
                {
                    indexRefs[i].pushTo(gen);
                }
                gen.name("idxD" + (i + 1));
                if (i > 0)
                    gen.addInt();
                if (i < matrix.num_dims - 1)
                {
                    EmitMatrixSizeN(matrix, i + 1);
                    gen.mulInt();
                }
            }
            gen.name("idx");
        }

        /// <summary>
        /// Emits the matrix size dimension
        /// </summary>
        /// <param name="matrixRef"></param>
        /// <param name="dim"></param>
        private void EmitMatrixSizeN(Ref matrixRef, int dim)
        {
            // A fixed-length vector's length is known at compile time, so it is emitted as a
            // constant instead of being read at run time.
            if (matrixRef.data.is_vecX())
            {
                // vecX is allowed to be indexed (only 1-dimensional indexing is allowed though)
                Contract(dim == 0, "Invalid indexing of a fixed-length vector!");
                gen.constInt(matrixRef.data.length);
            }
            else
            {
                // The size of dimension dim is read from struct field dim+1 of the matrix value,
                // so field 0 is never read as a size.
                matrixRef.pushTo(gen);
                gen.readStructField(dim + 1);
            }
        }

        /// <summary>
        /// Resolves the KRef to its generator Ref and emits the same size as the Ref overload.
        /// </summary>
        private void EmitMatrixSizeN(KRef matrix, int dim)
        {
            EmitMatrixSizeN(GetRef(matrix), dim);
        }

        /// <summary>
        /// Emits the matrix numel operation
        /// </summary>
        /// <param name="arg"></param>
        private void EmitMatrixNumel(Ref arg)
        {
            // Leaves one integer on the stack: a constant for vecX, otherwise the product of all
            // dimension sizes, for example (3·4)·2 = 24 for a 3×4×2 matrix.
            if (arg.data.is_vecX())
            {
                gen.constInt(arg.data.length);
            }
            else
            {
                Contract(arg.data.is_vector_or_matrix(), "EmitMatrixNumel: vector or matrix expected");

                EmitMatrixSizeN(arg, 0);

                for (int i = 1; i < arg.data.num_dims; i++)
                {
                    EmitMatrixSizeN(arg, i);
                    gen.opInt(OperatorTypes.OP_MULTIPLY);
                }
            }
        }

        private void EmitMatrixNumel(KRef matrix)
        {
            EmitMatrixNumel(GetRef(matrix));
        }


        /// <summary>
        /// Same as EmitMatrixElementInplaceOperation, except uses indirect ref. Inefficient because it uses 
        /// vector accessors.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="indices"></param>
        /// <param name="value"></param>
        /// <param name="op"></param>
        public KRef EmitMatrixSliceInplaceOperation(KRef matrix, KRef[] indices, KRef value, KRef refvalue, OperatorTypes op, bool aligned)
        {
            num_statements++; // for debugging: so we can set breakpoints on specific statements

            var matrixRef = GetRef(matrix);
            var xvalueRef = GetRef(value);

            // case A:
            // x[ [0 0] ]
            if (indices.Length == 1 && indices[0].is_vec_of_length(matrix.num_dims))
            { 
                var matrix_ref = GetRef(matrix);
                var index_vec_ref = GetRef(indices[0]);

                // A scalar value is accepted for any matrix, while a non-scalar value must have
                // the matrix's element type.
                if (!xvalueRef.data.is_scalar() && !xvalueRef.data.get_elem_type().SameType(matrix.get_elem_type()))
                {
                    throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of `value` ({0}) does not match the expected type ({1})!", value.type.ToString(), matrix.get_elem_vec_type(matrix.num_dims).ToString());
                }

                // { [index_vec_ref[0] index_vec_ref[1] ... ] }
                var ref_list = new KRef[matrix.num_dims];
                // Each component of the index vector becomes its own KRef, which turns x[[i j]]
                // into x[i, j]. The element path then handles bounds, indexing and the atomic
                // operation.
                for (int i = 0; i < matrix.num_dims; i++)
                {
                    index_vec_ref.pushTo(gen);
                    gen.readVecX(i);
                    gen.name("idx_el");

                    ref_list[i] = MakeRef(index_vec_ref.data.get_elem_type(), gen.Pop());
                }

                return EmitMatrixElementInplaceOperation(matrix, ref_list, value.ref_id, refvalue.ref_id, op);
            }

            int matchCount;
            // case B: 
            // x[:, :, :, 1]
            if (indices.Length == matrix.num_dims && IsValidSliceIndexer(indices, out matchCount))
            {
                // Case B expects one index to be a constant Matrix holding the slice offsets. The
                // loop records it and its position in allIndex; if several match, the last one
                // wins.
                var index_refs = new Ref[indices.Length];

                int allIndex = 0;
                Matrix slice = null;
                for (int i = 0; i < index_refs.Length; i++)
                {
                    index_refs[i] = valueRefs[indices[i].ref_id];
                    if (index_refs[i] is ConstantRef && ((ConstantRef)index_refs[i]).constValue is Matrix)
                    {
                        slice = (Matrix)((ConstantRef)index_refs[i]).constValue;
                        allIndex = i;
                    }
                }
                // Unlike case A, a scalar value is checked here only by its element type.
                if (!xvalueRef.data.get_elem_type().SameType(matrix.get_elem_type()))
                {
                    throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of `value` ({0}) does not match the expected type ({1})!", value.type.ToString(), matrix.get_elem_vec_type(Math2.LongToInt(slice.numel)).ToString());
                }

                // The result is a vector with one element per slice entry, so a 3-entry slice
                // gives a 3-element vector of the matrix's element type.
                var resultType = matrix.get_elem_vec_type(Math2.LongToInt(slice.numel));
                var llvmResultType = ConvertType(resultType);

                // { ptr, idx }
                EmitMatrixDataPtr(matrix);
                var ptr = gen.Pop();

                // Indices are converted to integers before the bounds step. The slice position is
                // then cleared, so the bounds test skips it and the index calculation counts it as
                // 0, which leaves idx as the flat offset where the slice starts.
                EmitIndexIntegerConversion(index_refs);
                index_refs[allIndex] = null;
                var cond = EmitIndexBoundaryHandling(matrix, index_refs);
                EmitIndexCalculation(matrix, index_refs);
                var idx = gen.Pop();

                // A scalar value used with a slice of more than one element is broadcast: it is
                // pushed once per element and packed into a vector, so every element gets the same
                // operand.
                if (xvalueRef.data.is_scalar() && slice.numel > 1)
                {
                    for (int i = 0; i < slice.numel; i++)
                    {
                        xvalueRef.pushTo(gen);
                    }
                    gen.make_vecX(llvmResultType, Math2.LongToInt(slice.numel), false);
                    
                    xvalueRef = GetRef(MakeRef(resultType, gen.Pop()));
                    gen.name("xvalue_vec");
                }
                else
                {
                    Contract(xvalueRef.data.SameType(resultType), "Matrix slice assignment - types don't match!");
                }

                // The atomic updates are emitted only on the branch where cond holds. The other
                // branch yields the result type's default value, and the merged result is named
                // atomicOpRet.
                ILLCodeGeneratorExtensions.GeneratePhiExpression(gen,
                    cond,
                    () =>
                    {
                        for (int i = 0; i < slice.numel; i++)
                        {

                            // Element i is addressed at ptr with offset idx + slice[i]; with idx
                            // 10 and slice [0 4 8], elements 10, 14 and 18 are updated.
                            gen.push(ptr);
                            gen.push(idx);
                            gen.constInt(Convert.ToInt32(slice[i]));
                            gen.addInt();

                            gen.readVecByRef();

                            xvalueRef.pushTo(gen);
                            gen.readVecX(i);

                            // The integer or floating-point atomic form is chosen from the value's
                            // type, not the matrix's. Each atomic op leaves one result, and
                            // make_vecX packs the numel results into the returned vector.
                            if (value.is_integer()) gen.func.atomicOp(op);
                            else gen.func.fatomicOp(op);
                        }

                        gen.make_vecX(llvmResultType, Math2.LongToInt(slice.numel), matrix.is_complex());
                    },
                    () =>
                    {
                        EmitDefaultValue(resultType);
                    },
                    "atomicOpRet", ConvertType(resultType), SupportsHighlevelControlFlow());

                return MakeRef(resultType, gen.Pop());
            }

            // none of the above
            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!", indices.Length == 1 ? indices[0].length : indices.Length, matrix.num_dims);
        }

        public KRef EmitStructFieldRead(KRef obj, TypedFieldInfo field)
        {
            var obj_ref = GetRef(obj);

            // A pointer reference already holds the struct's address and is pushed as it is.
            // Otherwise the address of the local value is pushed, so both branches leave a struct
            // pointer on the stack.
            if (obj.is_pointerref())
            {
                obj_ref.pushTo(gen);
            }
            else
            {
                obj_ref.pushRefTo(gen);
            }

            var type = TypeConverter(field.type);
            var p = gen.Pop();
            // A vector field is copied into a fresh slot: the slot is duplicated so one copy stays
            // on the stack after the store, then the field is loaded through its address with an
            // aligned load. The bitcast to a pointer of the vector type is skipped for the generic
            // OpenCL target.
            switch (type.type)
            {
                case KTypeId.vec:
                case KTypeId.ivecX:
                case KTypeId.cvecX:
                    // copy structure
                    var llvmtype = ConvertType(type);
                    gen.alloc(llvmtype);
                    gen.dup();
                    gen.push(p);
                    gen.readStructFieldIndirectByRef(field.index);
                    if (this.target != LLVMTarget.Generic_OpenCL)
                        gen.bitCast(gen.pointerType(null, llvmtype, AddressSpace.Default));
                    gen.loadAligned();
                    gen.store();
                    break;

                // Any other field is read by value and then passed to gen.alloc.
                default:
                    gen.push(p);
                    gen.readStructFieldIndirect(field.index);
                    gen.alloc();
                    break;
            }

            // The third argument is true on both paths here; the other struct-field methods pass
            // true where gen.alloc produced the result.
            return MakeRef(type, gen.Pop(), true);
        }

        public KRef EmitStructFieldWrite(KRef obj, TypedFieldInfo field, KRef value)
        {
            var fieldtype = TypeConverter(field.type);
            num_statements++;

            var obj_ref = GetRef(obj);
            // The value is requested in the field's type. The contract then accepts either a null
            // pointer or a value whose type exactly matches the field.
            var value_ref = GetRef(value, fieldtype);

            Contract(IsNullPtr(value) || value.SameType(fieldtype), "Type mismatch for struct field assignment `{0}`", field.name);

            if (obj.is_pointerref())
            {
                obj_ref.pushTo(gen);
            }
            else
            {
                obj_ref.pushRefTo(gen);
            }

            // A vector field is written with an aligned store through the field's address,
            // mirroring the read path, including the skipped bitcast for generic OpenCL. Any other
            // field is written directly.
            switch (fieldtype.type)
            {
                case KTypeId.vec:
                case KTypeId.ivecX:
                case KTypeId.cvecX:
                    // copy structure
                    var llvmtype = ConvertType(fieldtype);
                    gen.readStructFieldIndirectByRef(field.index);
                    if (this.target != LLVMTarget.Generic_OpenCL)
                        gen.bitCast(gen.pointerType(null, llvmtype, AddressSpace.Default));
                    value_ref.pushTo(gen);
                    gen.storeAligned();
                    break;

                default:
                    value_ref.pushTo(gen);
                    gen.writeStructFieldIndirect(field.index);
                    break;
            }

            // The assigned value, not a reloaded field, is returned as the result of the
            // assignment expression.
            value_ref.pushTo(gen);
            gen.alloc(); // let GC take care of it

            return MakeRef(fieldtype, gen.Pop(), true);
        }

        public KRef EmitStructFieldInplaceOperation(KRef obj, TypedFieldInfo field, KRef value, KRef refvalue, OperatorTypes op)
        {
            num_statements++;

            var obj_ref = GetRef(obj);
            var value_ref = GetRef(value);

            if (obj.is_pointerref())
            {
                obj_ref.pushTo(gen);
            }
            else
            {
                obj_ref.pushRefTo(gen);
            }

            var fieldtype = TypeConverter(field.type);

            // The assignment paths return early, so this flag matters only for the atomic paths.
            // It stays false for the scalar case, whose result is not passed to gen.alloc.
            bool allocNeeded = false;
            if (op == OperatorTypes.OP_ASSIGN)
            {
                // A vector or matrix field is overwritten with a plain field write; no atomic
                // instruction is used.
                if (fieldtype.is_vector_or_matrix())
                {
                    value_ref.pushTo(gen);
                    gen.writeStructFieldIndirect(field.index);
                    value_ref.pushTo(gen);
                    gen.alloc();

                    return MakeRef(fieldtype, gen.Pop(), true);
                }
                else if (fieldtype.type == KTypeId.@object && fieldtype.is_pointerref())
                {
                    // An object pointer field is replaced by atomicSet on the field's address,
                    // with both sides cast to void pointers. Whatever atomicSet leaves on the
                    // stack is cast back to the field type and returned.
                    Contract(value.type == KTypeId.@object && value.is_pointerref(), "Pointer reference expected for struct member assignment!");
                    gen.readStructFieldIndirectByRef(field.index); 
                    gen.bitCast(gen.ppvoid_TYPE);
                    value_ref.pushTo(gen);
                    gen.bitCast(gen.pvoid_TYPE);
                    gen.func.atomicSet();

                    gen.bitCast(ConvertType(fieldtype));
                    gen.alloc();
                    return MakeRef(fieldtype, gen.Pop(), true);
                }
                else throw new NotSupportedException("The specified struct field inplace operation is not supported");
            }
            else if (Utils_II.IsAtomicOperator(op))
            {
                switch (fieldtype.type)
                {
                    case KTypeId.iscalar:
                    case KTypeId.scalar:
                        // A scalar field gets one atomic operation on its address, combined with
                        // the value.
                        gen.readStructFieldIndirectByRef(field.index);
                        value_ref.pushTo(gen);
                        EmitAtomicOperation(fieldtype, op);
                        break;

                    case KTypeId.vec:
                    case KTypeId.ivecX:
                        // The struct pointer is popped so it can be pushed again for each element.
                        // Each iteration computes the address of element i and applies one atomic
                        // op of the element type. A scalar value is reused for every element,
                        // while a vector value supplies its element i. The results are then packed
                        // into a vector of the field type.
                        var objref = gen.Pop();
                        var llvmfieldtype = ConvertType(fieldtype);

                        for (int i = 0; i < fieldtype.length; i++)
                        {
                            gen.push(objref);
                            gen.readStructFieldIndirectByRef(field.index);
                            gen.bitCast(gen.pointerType(null, llvmfieldtype, AddressSpace.Default));
                            gen.readVecXIndirectByRef(i);

                            value_ref.pushTo(gen);
                            if (!value.is_scalar()) gen.readVecX(i);

                            EmitAtomicOperation(fieldtype.get_elem_type(), op);
                        }
                        allocNeeded = true;

                        gen.make_vecX(llvmfieldtype, fieldtype.length, false);
                        gen.alloc();
                        break;

                    // Complex vectors, complex scalars and every other field type are rejected for
                    // atomic operations.
                    default:
                        throw new KernelFunctionGeneratorException("Atomic operation `{0}` is not supported for operands of type {1}!",
                            Utils.ToCustomString(op), fieldtype.GetTypeInfo().ToString());
                }

            }
            else throw new NotSupportedException("The specified struct field inplace operation is not supported");

            return MakeRef(fieldtype, gen.Pop(), allocNeeded);
        }

        public KRef[] EmitMemberFunction(KRef obj, TypedMethodInfo method, KRef[] args)
        {
            // Always throws, so any member-function call in a kernel fails at code generation.
            throw new KernelFunctionGeneratorException("Member functions are not implemented");
        }

        
        /// <summary>
        /// Emits unary operations
        /// </summary>
        /// <param name="op"></param>
        /// <param name="val"></param>
        public KRefId EmitUnaryOperation(OperatorTypes op, KRef val)
        {
            var val_ref = GetRef(val);
            // The operand is pushed before the constant check, so the constant branch runs after
            // this push too.
            val_ref.pushTo(gen);

            // Constants are folded at compile time. Negation flips the sign as an int or a double.
            // Invert yields 1 for a false or zero constant and 0 otherwise, so inverting the
            // integer 5 gives 0. Any other operator throws.
            if (val_ref is ConstantRef)
            {
                var const_ref = (ConstantRef)val_ref;
                switch (op)
                {
                    case OperatorTypes.OP_NEGATE:

                        if (val.type == KTypeId.iscalar)
                        {
                            val = EmitConstant(-Convert.ToInt32(const_ref.constValue)); break;
                        }
                        else
                        {
                            val = EmitConstant(-Convert.ToDouble(const_ref.constValue)); break;
                        }

                    case OperatorTypes.OP_INVERT:

                        if (val.type == KTypeId.iscalar)
                        {
                            val = EmitConstant(Convert.ToBoolean(const_ref.constValue) ? 0 : 1); break;
                        }
                        else
                        {
                            val = EmitConstant(Convert.ToBoolean(const_ref.constValue) ? 0.0 : 1.0); break;
                        }

                    default:
                        throw new InvalidOperationException();
                }

                return val.ref_id;
            }

            switch (val.type)
            {
                case KTypeId.scalar:
                    {
                        gen.opScalar(op, null);
                    }
                    break;

                case KTypeId.cscalar:
                    {
                        gen.opComplex(op);
                    }
                    break;

                case KTypeId.vecX:
                    {
                        gen.opScalar(op, val.length);
                    }
                    break;

                case KTypeId.iscalar:
                    {
                        // An integer scalar with explicit precision bits is widened to the
                        // generator's int type, operated on, and converted back to its own type,
                        // so opInt works at the default int width.
                        var bits = val.precision & QTypeInfo.Flags.PrecisionMask;
                        if ((int)bits > 0)
                            gen.i2i(gen.int_TYPE);

                        gen.opInt(op);

                        if ((int)bits > 0)
                            gen.i2i(ConvertType(val));
                    }
                    break;

                case KTypeId.ivecX:
                    {
                        gen.opInt(op, val.length);
                    }
                    break;

                // Complex vectors have no vector-wide operation, so each element is read, operated
                // on and unpacked, and then all elements are packed back into a complex vector of
                // the same length.
                case KTypeId.cvecX:
                    // we need to scalarize
                    for (int i = 0; i < val_ref.data.length; i++)
                    {
                        val_ref.pushTo(gen);
                        gen.readCVecX(i, true);
                        gen.opComplex(op);

                        gen.unpackComplex();

                    }
                    
                    gen.make_vecX(ConvertType(val_ref.data), val_ref.data.length, true);
                    break;
            }

            return MakeRef(val, gen.Pop()).ref_id;
        }


        static void DecodePrecisionAllowNonInt(KRef a, out int bits, out bool signed)
        {
            // A non-integer operand counts as signed 32-bit, so mixing an integer with a floating
            // value gives at least int32 in largerIntType.
            if (a.type != KTypeId.iscalar)
            {
                bits = 32; signed = true;
                return;
            }
            KernelFunctionCompiler.DecodePrecision(a, out bits, out signed);
        }

        /// <summary>
        /// Returns the descriptor of the larger int type of the two arguments
        /// </summary>
        /// <param name="val1"></param>
        /// <param name="val2"></param>
        /// <returns></returns>
        private KRef largerIntType(KRef val1, KRef val2)
        {
            int bits1, bits2;
            bool signed1, signed2;

            DecodePrecisionAllowNonInt(val1, out bits1, out signed1);
            DecodePrecisionAllowNonInt(val2, out bits2, out signed2);

            int maxBits;
            // If either operand is signed, an unsigned operand gets one extra bit so all its
            // values fit in a signed type. uint32 with int16 needs 33 bits and gives int64; uint16
            // with int32 needs 32 bits and gives int32.
            if (signed1 || signed2)
            {
                var b1 = bits1 + (signed1 ? 0 : 1);
                var b2 = bits2 + (signed2 ? 0 : 1);
                maxBits = Math.Max(b1, b2);

                if (maxBits <= 32)
                    return new KRef(KTypeId.iscalar, 1, QTypeInfo.Flags.Integer_int32);
                else
                    return new KRef(KTypeId.iscalar, 1, QTypeInfo.Flags.Integer_int64);
            }
            else
            {
                // When both operands are unsigned, the wider width decides. Any width up to 32
                // gives uint32, so uint8 with uint16 gives uint32, and anything wider gives
                // uint64.
                maxBits = Math.Max(bits1, bits2);

                if (maxBits <= 32)
                    return new KRef(KTypeId.iscalar, 1, QTypeInfo.Flags.Integer_uint32);
                else
                    return new KRef(KTypeId.iscalar, 1, QTypeInfo.Flags.Integer_uint64);
            }
        }
    }
}
