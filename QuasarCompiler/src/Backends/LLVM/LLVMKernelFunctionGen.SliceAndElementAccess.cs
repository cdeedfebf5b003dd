/*
 * Emits LLVM IR for indexed reads and writes on vectors and matrices, for variable assignment, and
 * for in-place and atomic updates, all through the stack-based builder in gen, where each helper
 * pushes values that the next one pops. Slice reads and writes choose among three shapes: a single
 * index vector split into per-dimension element accesses, a gather or scatter over a
 * one-dimensional vector, or an N-index access where one dimension is sliced and the other indices
 * form a base index. Index arguments are first converted to integers by
 * EmitIndexIntegerConversion. EmitIndexBoundaryHandling then yields an optional bounds condition,
 * and EmitIndexCalculation pushes the linear index. Guarded accesses go through
 * GeneratePhiExpression or explicit blocks, so a failed check yields a default value or the
 * unchanged value instead of touching memory.
 */
using LLVM.Generated;
using System;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Computations.Math;
using GenericFunction = System.Func<Quasar.Compiler.KRef[], Quasar.Compiler.KRef[]>;


namespace Quasar.Compiler.Backends.LLVM
{
    using ValueRef = global::LLVM.Generated.Core.ValueRef;
    using TypeRef = global::LLVM.Generated.Core.TypeRef;

    public partial class LLVMKernelFunctionGen
        :
        IKernelFunctionGenerator, IDisposable
    {
        // Generates code for matrix slice read access. 
        public KRef EmitMatrixSliceRead(KRef matrix, KRef[] indices, bool aligned)
        {
            // Tries three index shapes in turn and throws when none matches; xmatrixRef is used
            // only by the one-dimensional gather path below.
            Ref xmatrixRef = GetRef(matrix);
            
            // A single index vector whose length equals the dimension count, e.g. A[v] with v =
            // (i, j) on a 2-D matrix, is split into two scalar indices and the read is delegated
            // to EmitMatrixElementRead.
            if (indices.Length == 1 &&
                indices[0].is_vec_of_length(matrix.num_dims))
            {
                Ref[] exRefs = { GetRef(indices[0]) };
                // The conversion replaces entries of exRefs in place, so the integer index must be
                // taken from the array afterwards, not from the earlier GetRef result.
                EmitIndexIntegerConversion(exRefs);
                Ref ixRef = exRefs[0];

                KRef[] idx_refs = new KRef[matrix.num_dims];

                for (int i = 0; i < matrix.num_dims; ++i)
                {
                    // Extracts component i of the integer index vector and wraps it as a scalar
                    // KRef of the vector's element type, so EmitMatrixElementRead sees ordinary
                    // per-dimension indices.
                    ixRef.pushTo(gen);
                    gen.readVecX(i);
                    gen.name("idx_el");
                    idx_refs[i] = MakeRef(ixRef.data.get_elem_type(), gen.Pop());
                }

                return GetRef(EmitMatrixElementRead(matrix, idx_refs)).data;
            }
            else
            
            if (indices.Length == 1 &&
                matrix.is_vecX() &&
                IsValidSliceIndexer(indices, out var length)) 
            {
                // get the absolute index vector
                Ref[] exRefs = { GetRef(indices[0]) };
                EmitIndexIntegerConversion(exRefs);
                Ref absIndref = exRefs[0];

                // A constant index matrix lets each position be emitted as a literal integer, e.g.
                // x[0 2 5] gives three reads at 0, 2 and 5 with no run-time index loads.
                if (absIndref is ConstantRef && ((ConstantRef)absIndref).constValue is Matrix)
                {
                    // constant index written in the code, e.g. x[0 1 2]
                    Matrix absIndVal = (Matrix)((ConstantRef)absIndref).constValue;
                    // read each element on it's own
                    for (int i = 0; i < length; i++)
                    {
                        // Each read pops the vector and the position and leaves one element on the
                        // stack; the length elements are collected by make_vecX after the loop.
                        xmatrixRef.pushTo(gen);
                        gen.constInt(Convert.ToInt32(absIndVal[i]));
                        if (matrix.is_complex())
                            gen.readCVecX(pack: true);
                        else
                            gen.readVecX();
                    }                    
                } else
                {
                    // dynamic index given as a vector, e.g. x[y] where y \in Z^n
                    for (int i = 0; i < length; ++i)
                    {
                        // For a run-time index vector, element i of the converted index vector is
                        // read and used as the position of the element to fetch.
                        xmatrixRef.pushTo(gen);
                        // for each index
                        absIndref.pushTo(gen);
                        gen.constInt(i);
                        gen.readVecX();
                        // An index still typed VECTORX is cast to a signed integer before it is
                        // used as a position.
                        if (absIndref.data.type == KBuiltinTypes.VECTORX)
                            gen.f2i(gen.int_TYPE, signed: true);
                        // and then add it
                        if (matrix.is_complex())
                            gen.readCVecX(pack: true);
                        else
                            gen.readVecX();
                    }
                }
              
                // Assembles the length elements left by the loop into a vector of the matrix
                // element type, e.g. a 3-position gather on a real vector yields a 3-element
                // vector.
                KRef vecType = matrix.get_elem_vec_type(length);
                gen.make_vecX(ConvertType(vecType), length, matrix.is_complex());
                gen.name("read_vec");
                return MakeRef(vecType, gen.Pop());
            } 
            else 

            if (indices.Length == matrix.num_dims &&
                IsValidSliceIndexer(indices, out length)) // length is used here for the entire vector
            {
                // N-index form: every dimension has an index and at most one of them is a slice
                // (checked by IsValidSliceIndexer), e.g. A[r, [0 1 2]]; the scalar indices locate
                // a base element and the slice gives offsets from it.
                Ref[] indexRefs = new Ref[indices.Length];
                var is_complex = matrix.is_complex();
                // Position of the sliced index; it stays 0 when no index qualifies, and when
                // several qualify the last one wins.
                int vecRefIdx = 0;
                Matrix slice = null;
                Ref sliceRef = null;
                // Extra offset supplied by a packed vector index; it is replaced by a constant 0
                // further down, so the later additions need no null check.
                ValueRef offsetVal = null;

                for (int i = 0; i < indexRefs.Length; ++i)
                {
                    indexRefs[i] = GetRef(indices[i]);
                    // A constant matrix index records both its ref and its values, which enables
                    // the sequence and literal-offset strategies below.
                    if (indexRefs[i] is ConstantRef && ((ConstantRef)indexRefs[i]).constValue is Matrix)
                    {
                        sliceRef = indexRefs[i];
                        slice = (Matrix) ((ConstantRef) indexRefs[i]).constValue;
                        vecRefIdx = i;
                    }
                    // A packed vector index contributes its offset; otherwise a run-time vecX
                    // index becomes the slice, with values known only at run time.
                    if (indexRefs[i] is PackedVectorIndexRef)
                    {
                        offsetVal = ((PackedVectorIndexRef)indexRefs[i]).offset;
                    } else
                    if (indexRefs[i].data.is_vecX())
                    {
                        sliceRef = indexRefs[i];
                        vecRefIdx = i;
                    }
                    // otherwise it is a scalar - x(0,z)
                }
                  
                if (offsetVal == null)
                {
                    // Default offset when no packed vector index was present, so the additions
                    // below add zero.
                    gen.constInt(0);
                    offsetVal = gen.Pop();
                }

                // emit matrix data pointer    
                EmitMatrixDataPtr(matrix);                
                // The data pointer is popped and kept so each lambda branch can push it again for
                // every element address.
                var data_ptr = gen.Pop();

                // converts the given integer indices
                EmitIndexIntegerConversion(indexRefs);

                // build an index
                indexRefs[vecRefIdx] = null; // for the EmitIndexBoundaryHandling and EmitIndexCalculation functions
                // Nulling the slice entry makes the bounds check and the linear index cover only
                // the scalar indices; cond may be null when no run-time check is produced.
                ValueRef cond = EmitIndexBoundaryHandling(matrix, indexRefs);                
                EmitIndexCalculation(matrix, indexRefs);
                
                // The base linear index left by EmitIndexCalculation; slice offsets are added to
                // it per element.
                ValueRef index = gen.Pop();

                // The result length comes from the slice index, e.g. a 3-element slice gives a
                // 3-element vector of the matrix element type; this type also shapes the default
                // value on the failing branch.
                KRef resultType = matrix.get_elem_vec_type(sliceRef.data.length);
                TypeRef llvmResultType = ConvertType(resultType);

                // The first lambda reads the slice, the second yields a default; both feed a value
                // named read_vec of the result type.
                gen.GeneratePhiExpression(cond,
                    () =>
                    {
                        int seqOffset;
                        if (slice == null)
                        {
                            // Run-time slice: each element is read at data_ptr + index + slice
                            // element i and the reads are then assembled into one vector.
                            for (int i = 0; i < resultType.length; i++)
                            {
                                gen.push(data_ptr);
                                gen.push(index);
                                sliceRef.pushTo(gen);
                                gen.readVecX(i);
                                gen.addInt();
                                if (is_complex)
                                    gen.readCVecX(pack: true);
                                else
                                    gen.readVec();
                            }
                            // Collects resultType.length read elements into the result vector; the
                            // complex flag follows the matrix.
                            gen.make_vecX(llvmResultType, resultType.length, matrix.is_complex());
                        }
                        else if (IsSequence(slice, out seqOffset))
                        {
                            // there is a simpler way to do this because this is a sequence: offset+ptr can be done just in one operation by taking the first offset!
                            gen.push(data_ptr);
                            gen.push(index);
                            // The element offset is index + seqOffset + offsetVal, e.g. slice [3 4
                            // 5] with base index 10 and offset 0 gives 13, from which a single
                            // three-element vector is loaded.
                            gen.constInt(seqOffset);
                            gen.addInt();
                            gen.push(offsetVal);
                            gen.addInt();
                            gen.addPtrIndex();
                            // The element pointer is cast to a pointer to the whole result vector
                            // so readVecAligned loads it at once; bit 0 of matrix.flags selects
                            // the CUDA global address space, otherwise the local one.
                            gen.bitCast(gen.pointerType(null, llvmResultType, ((int)matrix.flags & 1) != 0 ? AddressSpace.CUDA_Global : AddressSpace.Local));
                            // Index 0 addresses the first vector through the cast pointer.
                            gen.constInt32(0);
                            gen.readVecAligned();
                        }
                        else
                        {
                            for (int i = 0; i < resultType.length; i++)
                            {
                                gen.push(data_ptr);
                                gen.push(index);
                                // Non-contiguous constant slice: element i is read at index +
                                // slice[i] + offsetVal, e.g. slice [0 2 5] gives three separate
                                // reads.
                                gen.constInt(Convert.ToInt32(slice[i]));
                                gen.addInt();
                                gen.push(offsetVal);
                                gen.addInt();
                                if (is_complex)
                                    gen.readCVecX(pack: true);
                                else
                                    gen.readVec();     
                            }
                            // The vector length here is the constant slice's element count,
                            // converted from long to int.
                            gen.make_vecX(llvmResultType, Math2.LongToInt(slice.numel), matrix.is_complex());
                        }
                    },
                    () =>
                    {
                        // When the bounds condition fails, a default value of the result type is
                        // produced instead of reading memory.
                        EmitDefaultValue(resultType);
                    },
                    "read_vec", ConvertType(resultType), SupportsHighlevelControlFlow());
                
                return MakeRef(resultType, gen.Pop());
            }
            
            // When a single index was given, the reported count is that index vector's length
            // rather than 1.
            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}/the slicing operation is not supported!", indices.Length != 1 ? indices.Length : indices[0].length, matrix.num_dims);
        }
        
        // Generates code for variable value write.
        public KRef EmitVariableWrite(KRefId varid, KRef value)
        {
            // Resolves the variable and then the value, passing the variable's KRef as the second
            // argument; only VariableRef and ClosureVariableRef are accepted as targets.
            Ref v = GetRef(varid);
            Ref vt = GetRef(value, v.data);
            Contract(v is VariableRef || v is ClosureVariableRef, "Assignment: lvalue is not mutable");
            
            // The address is pushed first and the value second, the order store consumes them in;
            // the returned KRef is the variable's own, not a new value.
            v.pushRefTo(gen);
            vt.pushTo(gen);
            gen.store();
            return v.data;
        }

        private static KRef FlattenType(KRef r)
        {
            // Fixed-size matrix types collapse to a vector of their element kind and total element
            // count, e.g. a fixed 2x3 real matrix becomes a VECTORX of length 6; other types are
            // returned unchanged.
            var T = r.GetTypeInfo();
            if (T.fixedMatrixSize != null)
            {               
                return new KRef(r.is_complex() ? KBuiltinTypes.CVECTORX : (r.is_integer() ? KBuiltinTypes.IVECTORX : KBuiltinTypes.VECTORX), CoreUtils.Prod(T.fixedMatrixSize));
            }
            return r;
        }

        // Generates code for variable inplace operations.
        public KRef EmitVariableInplaceOperation(KRefId varid, KRef value, KRef refvalue, OperatorTypes op)
        {
            Ref v = GetRef(varid);
            Ref x = GetRef(value);
            // Types are compared after flattening, so a fixed-size matrix and a vector with the
            // same element kind and element count count as the same type.
            Contract(FlattenType(v.data).SameType(FlattenType(value)), "Inplace operation: both operands should have the same type!");

            // Closure variables take the atomic path below; other variables get a computed new
            // value that is then stored.
            if (!(v is ClosureVariableRef))
            {
                // stateless operations
                KRefId tmp;
                switch (op)
                {
                    // arithmetic
                    case OperatorTypes.OP_ADD_ASSIGN:
                    case OperatorTypes.OP_SUB_ASSIGN:
                    case OperatorTypes.OP_MULTIPLY_ASSIGN:
                    case OperatorTypes.OP_DIVIDE_ASSIGN:
                    case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                    case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                    case OperatorTypes.OP_REMAINDER_ASSIGN:
                        // Arithmetic compound assignments map to the matching binary operator
                        // through FromAtomic, with the variable's type as the result type.
                        tmp = EmitBinaryOperation(Utils_II.FromAtomic(op), v.data, value, v.data);
                        break;
                    case OperatorTypes.OP_AND_ASSIGN:
                        // Logical and min/max compound assignments call the named function and use
                        // the id of its first result.
                        tmp = EmitFunctionCall("and", new KRef[] {v.data, value})[0].ref_id;
                        break;
                    case OperatorTypes.OP_OR_ASSIGN:
                        tmp = EmitFunctionCall("or", new KRef[] { v.data, value })[0].ref_id;
                        break;
                    case OperatorTypes.OP_XOR_ASSIGN:
                        tmp = EmitFunctionCall("xor", new KRef[] {v.data, value})[0].ref_id;
                        break;
                    case OperatorTypes.OP_MIN_ASSIGN:
                        tmp = EmitFunctionCall("min", new KRef[] { v.data, value })[0].ref_id;
                        break;
                    case OperatorTypes.OP_MAX_ASSIGN:
                        tmp = EmitFunctionCall("max", new KRef[] { v.data, value })[0].ref_id;
                        break;
                    case OperatorTypes.OP_EXCHANGE:
                    case OperatorTypes.OP_COMPAREEXCHANGE:
                        // Exchange operations are rejected here for non-closure variables.
                        throw new KernelFunctionGeneratorException("Atomic exchange and atomic compare and exchange operations are not supported by this backend!");
                    default:
                        throw new KernelFunctionGeneratorException("Unimplemented inplace operation");
                }
                // Stores the computed value through EmitVariableWrite, which also enforces that
                // the target is mutable.
                return EmitVariableWrite(varid, GetRef(tmp).data);
            }
            else
            {
                // The address and then the operand are pushed, the stack layout
                // EmitAtomicOperation expects; its result is popped as the operation's value.
                v.pushRefTo(gen);
                x.pushTo(gen);
                EmitAtomicOperation(v.data, op);
                return MakeRef(v.data, gen.Pop());
            }
        }

        public KRef EmitMatrixElementWrite(KRef matrix, KRef[] indices, KRefId value)
        {
            // A single index is handled here only for the three vector types; any other
            // single-index case falls through to the N-index check below.
            num_statements++;
            Ref a = GetRef(matrix);

            if (indices.Length == 1)
            {              
                if (matrix.type == KBuiltinTypes.VECTORX ||
                    matrix.type == KBuiltinTypes.IVECTORX ||
                    matrix.type == KBuiltinTypes.CVECTORX)
                {
                    Ref[] exRefs = {GetRef(indices[0])};
                    EmitIndexIntegerConversion(exRefs);
                    Ref ix = exRefs[0];
                    Ref vt = GetRef(value);

                    // A constant index is checked at compile time, e.g. index 4 on a vector of
                    // length 4 fails the Contract, and the store uses a literal position.
                    if (ix is ConstantRef)
                    {
                        int idx = Convert.ToInt32(((ConstantRef) ix).constValue);
                        Contract(idx >= 0 && idx < matrix.length, "Index out of bounds for `{0}`!", matrix.ToString());
                        a.pushRefTo(gen);
                        vt.pushTo(gen);
                        if (matrix.type == KBuiltinTypes.CVECTORX)
                            gen.writeCVecXIndirect(idx);
                        else
                            gen.writeVecXIndirect(idx);
                    }
                    else
                    {
                        // Run-time index: the bounds condition is built first, then the vector
                        // address is cast to an element pointer in the address space of the pushed
                        // address, and the store is guarded by that condition.
                        ValueRef cond = EmitIndexBoundaryHandling(matrix, exRefs);
                        a.pushRefTo(gen);
                        gen.bitCast(gen.pointerType(null, ConvertType(matrix.get_elem_type()), gen.addressSpaceOf(gen.tag())));
                        exRefs[0].pushTo(gen);
                        vt.pushTo(gen);
                        EmitConditionalVecWrite( cond, vt.data);
                    }

                    // The write leaves a value on the stack, which becomes the expression result
                    // with the value's type.
                    return MakeRef(vt.data, gen.Pop());                   
                }
            }
           
            // N-index write: the data pointer, the linear index and the value are on the stack in
            // that order when EmitConditionalVecWrite runs.
            if (matrix.num_dims == indices.Length)
            {
                Ref vt = GetRef(value);
                Ref[] ix_exprs = new Ref[indices.Length];

                for (var i=0; i<ix_exprs.Length; ++i)
                {
                    ix_exprs[i] = GetRef(indices[i]);
                }
                EmitIndexIntegerConversion(ix_exprs);

                EmitMatrixDataPtr(matrix);
                ValueRef cond = EmitIndexBoundaryHandling(matrix, ix_exprs);
                EmitIndexCalculation(matrix, ix_exprs);
                vt.pushTo(gen);       
                EmitConditionalVecWrite(cond, vt.data);
                return MakeRef(vt.data, gen.Pop());                
            }

            throw new KernelFunctionGeneratorException("Matrix element write: wrong arguments!");
        }

        private void EmitConditionalVecWrite(ValueRef condition, KRef resultType)
        {
            // Without a condition the store is unconditional; otherwise the failing branch pushes
            // the value captured by tag before branching, so both phi inputs have the value's type
            // and nothing is stored out of bounds.
            if (condition == null)
                gen.writeVecAligned();
            else
            {
                var workItemOp = gen.tag();
                gen.GeneratePhiExpression(condition,
                    () => { gen.writeVecAligned(); },
                                 () => { gen.push(workItemOp); },
                                 "condvecwrite", ConvertType(resultType), SupportsHighlevelControlFlow());                
            }
        }

        // Generates code for matrix element inplace operations.
        public KRef EmitMatrixElementInplaceOperation(KRef matrix, KRef[] indices,
            KRefId value, KRefId refvalue, OperatorTypes op)
        {
            // The element type of the target must equal the operand's type before any code is
            // emitted.
            num_statements++;
            Ref a = GetRef(matrix);
            Ref xvalueRef = GetRef(value);
            Contract(a.data.get_elem_type().SameType(xvalueRef.data), "Atomic operation: lhs and rhs should have the same type!");
            
            if (indices.Length == 1)
            {
                if (matrix.type == KBuiltinTypes.VECTORX ||
                    matrix.type == KBuiltinTypes.IVECTORX ||
                    matrix.type == KBuiltinTypes.CVECTORX)
                {
                    // One-dimensional vectors are updated by a read, a binary operation and a
                    // write through EmitMatrixElementWrite, emitted as three separate steps.
                    var xelem = EmitMatrixElementRead(matrix, indices);
                    var xres = EmitBinaryOperation(Utils_II.FromAtomic(op), GetRef(xelem).data, xvalueRef.data, matrix.get_elem_type());
                    return EmitMatrixElementWrite(matrix, indices, xres);
                }
            }
           
            if (matrix.num_dims == indices.Length)
            {
                Ref[] ix_exprs = new Ref[indices.Length];
                
                for (var i = 0; i < ix_exprs.Length; ++i)
                {
                    ix_exprs[i] = GetRef(indices[i]);
                }
                EmitIndexIntegerConversion(ix_exprs);
                
                // The data pointer and linear index are pushed so readVecByRef can turn them into
                // the element address that EmitAtomicOperation updates.
                EmitMatrixDataPtr(matrix);
                ValueRef cond = EmitIndexBoundaryHandling(matrix, ix_exprs);
                EmitIndexCalculation(matrix, ix_exprs);

                KRef resultType = xvalueRef.data;

                // Without a bounds check the atomic is emitted directly; otherwise it runs only
                // when cond holds and a default value of the operand type is produced when it does
                // not.
                if (cond == null)
                {
                    gen.readVecByRef();
                    xvalueRef.pushTo(gen);
                    EmitAtomicOperation(xvalueRef.data, op);
                }
                else
                {
                    gen.GeneratePhiExpression(cond,
                        () =>
                        {
                            gen.readVecByRef();
                            xvalueRef.pushTo(gen);
                            EmitAtomicOperation(xvalueRef.data, op);
                        },
                        () =>
                        {
                            EmitDefaultValue(resultType);
                        },
                        "atomicOpRet", ConvertType(resultType), SupportsHighlevelControlFlow());
                }

                bool alloca = false;
                // Non-scalar results are placed in an allocated slot, and MakeRef is told so
                // through the alloca flag.
                if (!resultType.is_scalar())
                {
                    gen.alloc();
                    alloca = true;
                }
                return MakeRef(xvalueRef.data, gen.Pop(), alloca);
            }
            
            throw new KernelFunctionGeneratorException("Matrix element write: wrong indices/arguments!");            
        }

        private void EmitAtomicOperation(KRef t, OperatorTypes op)
        {
            // Expects the target address below the operand on the stack and leaves the operation's
            // result; the branch taken depends on the value's type.
            num_statements++;

            if (t.type == KBuiltinTypes.SCALAR)
            {
                gen.func.fatomicOp(op);
            }
            else if (t.type == KBuiltinTypes.INTEGER)
            {
                gen.func.atomicOp(op);
            }
            else if (t.type == KBuiltinTypes.COMPLEX)
            {
                // A complex value is updated as two float atomics, on field 0 with the operand's
                // real part and on field 1 with its imaginary part, and the two results are
                // recombined into a complex value.
                var rv = gen.Pop();
                // tag keeps the target address available so it can be pushed again for the second
                // field.
                var v1 = gen.tag();
                gen.readStructFieldIndirectByRef(0);
                gen.push(rv);
                gen.func.creal();
                gen.func.fatomicOp(op);

                gen.push(v1);
                gen.readStructFieldIndirectByRef(1);
                gen.push(rv);
                gen.func.cimag();
                gen.func.fatomicOp(op);

                gen.func.complex();
            }
            
            else if (t.type == KBuiltinTypes.VECTORX || 
                t.type == KBuiltinTypes.IVECTORX ||
                t.type == KBuiltinTypes.CVECTORX)
            {
                var src = gen.Pop();
                var target_ptr = gen.Pop();
                // Complex vectors are updated per scalar component, so a length-3 CVECTORX needs
                // six atomic operations; integer vectors use the integer atomic and the others the
                // float one.
                var elems = t.type == KBuiltinTypes.CVECTORX ? 2*t.length : t.length;

                for (var i =0; i< elems; ++i)
                {
                    gen.push(target_ptr);
                    gen.readVecXIndirectByRef(i);
                    gen.push(src);
                    gen.readVecX(i);
                    if (t.type == KBuiltinTypes.IVECTORX)
                        gen.func.atomicOp(op);
                    else
                        gen.func.fatomicOp(op);
                }
                TypeRef tr = t.type == KBuiltinTypes.IVECTORX ? gen.ivecXtype(t.length) :
                    (t.type == KBuiltinTypes.CVECTORX ? gen.cvecXtype(t.length) : gen.vecXtype(t.length));
                // The per-component results are rebuilt into a vector of the same kind and length
                // as the operand.
                gen.make_vecX(tr, t.length, t.type == KBuiltinTypes.CVECTORX);
            }
            else if (t.type == KBuiltinTypes.ANY && t.is_pointerref() && op == OperatorTypes.OP_ASSIGN)
            {
                // exchange by reference
                var src = gen.Pop();
                // Pointer exchange: the target is treated as a pointer to a pointer and the source
                // as a plain pointer for atomicSet, and the result is cast back to the value's
                // type.
                gen.bitCast(gen.ppvoid_TYPE);
                gen.push(src);
                gen.bitCast(gen.pvoid_TYPE);
                gen.func.atomicSet();
                gen.bitCast(ConvertType(t));
            } 
            else if (t.is_vector_or_matrix() && op == OperatorTypes.OP_ASSIGN)
            {
                // exchange vector
                var src = gen.Pop();
                // Vector or matrix assignment swaps the data pointer in field 0 with atomicSet and
                // discards its result; the dimension fields 1 to num_dims are then copied with
                // ordinary writes.
                var trg = gen.tag();                                
                gen.readStructFieldIndirectByRef(0);
                gen.bitCast(gen.ppvoid_TYPE);
                
                gen.push(src);
                gen.readStructField(0);
                gen.bitCast(gen.pvoid_TYPE);
                gen.func.atomicSet();                
                gen.Pop();

                for (var k = 0; k < t.num_dims; k++)
                {
                    gen.push(trg);
                    gen.push(src);
                    gen.readStructField(1+k);
                    gen.writeStructFieldIndirect(1+k);
                }
                // return the modified dest. vector
                gen.push(src);
            }
            else
            {
                throw new KernelFunctionGeneratorException("An atomic operation on an element of type `{0}` is not supported.", t.ToString());
            }
        }

        protected bool IsValidSliceIndexer(KRef[] indices, out int length)
        {
            // check for arguments validity
            var nSlicedIdxs = 0;
            // Indices that are not length-1 vectors count as sliced; length reports the last
            // sliced index's length and stays 0 when there is none.
            var validVecs = true;
            length = 0;

            for (var i = 0; i < indices.Length; ++i)
            {
                // only one index dimension may use sliced access       
                // missing indices are denoted as a scalar null
                if (!indices[i].is_vec_of_length(1))
                {
                    ++nSlicedIdxs;
                    length = indices[i].length;
                    validVecs &= length > 0;
                }
            }
            
            // E.g. (scalar, 3-vector) gives true with length 3, while two sliced indices or a
            // sliced index of length 0 give false.
            return validVecs && (nSlicedIdxs <= 1);
        }

        private static bool IsSequence(Matrix matrix, out int offset)
        {
            if (matrix == null)
            {
                offset = 0;
                return false;
            }
            // The first element becomes offset and each later element must equal offset + i, e.g.
            // [4 5 6] gives true with offset 4 while [4 6 7] fails at i = 1; offset keeps the
            // first value even when false is returned.
            offset = Convert.ToInt32(matrix[0]);
            for (var i = 1; i < matrix.numel; ++i)
            {
                if (Convert.ToInt32(matrix[i]) != offset + i)
                    return false;
            }
            return true;
        }

        public KRef EmitMatrixSliceWrite(KRef matrix, KRef[] indices, KRef value, bool aligned)
        {
            int length;
            Ref mxIn = GetRef(matrix);
            Ref xvalueRef = GetRef(value);

            num_statements++;


            // A single index vector covering every dimension is split into per-dimension scalars
            // and handed to EmitMatrixElementWrite; the value must be a scalar or match the
            // element type.
            if (indices.Length == 1 &&
                indices[0].is_vec_of_length(matrix.num_dims))
            {
                Ref xind = GetRef(indices[0]);

                if (!(xvalueRef.data.is_scalar()) &&
                    !(xvalueRef.data.SameType(matrix.get_elem_type())))
                {
                    throw new KernelFunctionGeneratorException(
                        "Matrix slice accessor: the type of `value` ({0}) does not match the expected type ({1})!",
                        value.type.ToString(), matrix.get_elem_vec_type(matrix.num_dims).ToString());
                }

                KRef[] idx_refs = new KRef[matrix.num_dims];

                for (int i = 0; i < matrix.num_dims; ++i)
                {
                    xind.pushTo(gen);
                    gen.readVecX(i);
                    gen.name("idx_el");
                    idx_refs[i] = MakeRef(xind.data.get_elem_type(), gen.Pop());
                }
                
                // The element write uses the original value id, so its own type checks and bounds
                // handling apply.
                return EmitMatrixElementWrite(matrix, idx_refs, value.ref_id);
            }

            // One-dimensional scatter: the value must be a vector or a scalar, and a scalar is
            // written to every listed position; any other value type falls through to the N-index
            // check.
            if (indices.Length == 1 &&
                matrix.is_vecX() &&
                IsValidSliceIndexer(indices, out length))
            {
                // get the absolute index vector
                if (xvalueRef.data.is_vecX() || xvalueRef.data.is_scalar())
                {
                    Ref[] exRefs = {GetRef(indices[0])};
                    EmitIndexIntegerConversion(exRefs);
                    Ref absIndref = exRefs[0];

                    // isConstValue here means the value is a scalar, so the same value is pushed
                    // for every position instead of element i.
                    var isConstValue = xvalueRef.data.is_scalar();
                    var complex = xvalueRef.data.is_complex();
                    if (!complex)
                    {                        
                        if (absIndref is ConstantRef && ((ConstantRef)absIndref).constValue is Matrix)
                        {
                            Matrix absIndVal = (Matrix)((ConstantRef)absIndref).constValue;                           
                            
                            // read each element on it's own
                            for (int i = 0; i < length; i++)
                            {
                                mxIn.pushRefTo(gen);
                                xvalueRef.pushTo(gen);
                                if (!isConstValue)
                                    gen.readVecX(i);
                                // Stores element i, or the scalar, at the literal position
                                // absIndVal[i], e.g. x[1 3] = v writes v[0] to position 1 and v[1]
                                // to position 3.
                                gen.writeVecXIndirect(Convert.ToInt32(absIndVal[i]));
                            }
                        }
                        else
                        {
                            for (int i = 0; i < length; ++i)
                            {
                                mxIn.pushRefTo(gen);
                                absIndref.pushTo(gen);
                                // Run-time positions come from element i of the converted index
                                // vector.
                                gen.readVecX(i);
                                xvalueRef.pushTo(gen);
                                if (!isConstValue)
                                    gen.readVecX(i);
                                gen.writeVecXIndirect();
                            }
                        }
                    }
                    else
                    {
                        if (absIndref is ConstantRef && ((ConstantRef)absIndref).constValue is Matrix)
                        {
                            Matrix absIndVal = (Matrix)((ConstantRef)absIndref).constValue;

                            // read each element on it's own
                            for (int i = 0; i < length; i++)
                            {
                                mxIn.pushRefTo(gen);
                                xvalueRef.pushTo(gen);
                                // Complex values are read with pack: false for writeCVecXIndirect,
                                // and unpackComplex is applied to what the write leaves on the
                                // stack.
                                if (!isConstValue)
                                    gen.readCVecX(i, pack: false);
                                gen.writeCVecXIndirect(Convert.ToInt32(absIndVal[i]));
                                gen.unpackComplex();
                            }                            
                        }
                        else
                        {
                            for (int i = 0; i < length; ++i)
                            {
                                mxIn.pushRefTo(gen);
                                absIndref.pushTo(gen);
                                gen.readVecX(i);
                                xvalueRef.pushTo(gen);
                                if (!isConstValue)
                                    gen.readCVecX(i, pack: false);
                                gen.writeCVecXIndirect();
                                gen.unpackComplex();
                            }
                        }
                    }

                    // The values left by the writes are assembled into a vector of the scattered
                    // length, named write_vec, as the result.
                    KRef vecType = matrix.get_elem_vec_type(length);
                    gen.make_vecX(ConvertType(vecType), length, matrix.is_complex());
                    gen.name("write_vec");
                    return MakeRef(vecType, gen.Pop());
                }
            }

            if (indices.Length == matrix.num_dims &&
                IsValidSliceIndexer(indices, out length)) // length is used here for the entire vector
            {
                
                Ref[] indexRefs = new Ref[indices.Length];
                int vecRefIdx = 0;
                Matrix slice = null;
                Ref sliceRef = null;
                ValueRef offsetVal = null;

                for (int i = 0; i < indexRefs.Length; ++i)
                {
                    // Index refs are taken directly from valueRefs by id and classified as in the
                    // slice read: constant matrix slice, packed-vector offset, run-time vecX
                    // slice, or scalar.
                    indexRefs[i] = valueRefs[indices[i].ref_id];
                    if (indexRefs[i] is ConstantRef && ((ConstantRef)indexRefs[i]).constValue is Matrix)
                    {
                        sliceRef = indexRefs[i];
                        slice = (Matrix)((ConstantRef)indexRefs[i]).constValue;
                        vecRefIdx = i;
                    }
                    if (indexRefs[i] is PackedVectorIndexRef)
                    {
                        offsetVal = ((PackedVectorIndexRef) indexRefs[i]).offset;
                    }
                    else
                    if (indexRefs[i].data.is_vecX())
                    {
                        sliceRef = indexRefs[i];
                        vecRefIdx = i;
                    }                    
                }
                // for inplace ops
                KRef vtype = xvalueRef.data.get_elem_type();
                // The value's element type must match the matrix element type; the error reports
                // the expected vector length from the constant slice when there is one.
                if (!vtype.SameType(matrix.get_elem_type()))
                    throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of `value` ({0}) does not match the expected type ({1})!",
                        xvalueRef.data.ToString(), matrix.get_elem_vec_type(slice != null ? Math2.LongToInt(slice.numel) : sliceRef.data.length).ToString());

                if (offsetVal==null)
                {
                     gen.constInt(0);
                     offsetVal = gen.Pop();
                }               
               
                // The slice vector type comes from the slice index's length and is the type the
                // value must have, or is broadcast to.
                KRef sliceType = matrix.get_elem_vec_type(sliceRef.data.length);
                TypeRef llvmSliceType = ConvertType(sliceType);
                // emit matrix data pointer    
                EmitMatrixDataPtr(matrix);                
                var data_ptr = gen.Pop();

                // converts the given integer indices
                EmitIndexIntegerConversion(indexRefs);

                // build an index
                indexRefs[vecRefIdx] = null; // for the EmitIndexBoundaryHandling and EmitIndexCalculation functions
                // As in the read path, nulling the sliced entry limits the bounds check and linear
                // index to the scalar indices.
                ValueRef cond = EmitIndexBoundaryHandling(matrix, indexRefs);
                EmitIndexCalculation(matrix, indexRefs);
                
                ValueRef index = gen.Pop();

                // A scalar assigned to a multi-element slice is replicated into a vector of the
                // slice type, e.g. A[r, [0 1 2]] = 5 writes (5, 5, 5); otherwise the value must
                // already have the slice type.
                if (xvalueRef.data.is_scalar() && sliceType.length > 1)
                {
                    // handle special case: <m x n> = x
                    for (int k = 0; k < sliceType.length; k++)
                    {
                        xvalueRef.pushTo(gen);
                    }
                    gen.make_vecX(llvmSliceType, Math2.LongToInt(sliceType.length), false);
                    xvalueRef = GetRef(MakeRef(sliceType, gen.Pop()));
                }
                else
                {
                    Contract(xvalueRef.data.SameType(sliceType), "Matrix slice assignment - types don't match!");                    
                }
                
                // With a bounds condition the writes are wrapped either in a structured If block
                // or in a jump past them when the condition is false; the matching close is
                // emitted after the writes.
                string blockName = string.Empty;
                if (cond != null)
                {
                    if (SupportsHighlevelControlFlow())
                    {
                        gen.beginControlStructureBlock(ControlStructures.If, cond);
                    }
                    else
                    {
                        gen.push(cond);
                        blockName = gen.blockName();
                        gen.branchIfFalse(blockName);
                    }
                }

                if (slice == null) // write x[vec] <- vec;
                {
                    for (int i = 0; i < sliceType.length; ++i)
                    {
                        gen.push(data_ptr);
                        gen.push(index);
                        sliceRef.pushTo(gen);
                        gen.readVecX(i);
                        gen.addInt();

                        gen.readVecByRef();       
                        // Element i of the value is written through index 0 of its own address.
                        gen.constInt32(0); 
                        xvalueRef.pushTo(gen);
                        gen.readVecX(i);
                        gen.writeVec();
                    }
                    gen.make_vecX(llvmSliceType, sliceType.length, matrix.is_complex());
                }
                else if (IsSequence(slice, out int seqOffset))
                {
                    // Contiguous slice: one aligned vector store at index + (seqOffset +
                    // offsetVal), through an element pointer cast to a pointer to the slice vector
                    // type.
                    gen.push(data_ptr);
                    gen.push(index);
                    gen.constInt(seqOffset);
                    gen.push(offsetVal);
                    gen.addInt();
                    gen.addInt();

                    gen.readVecByRef();
                    // Bit 0 of matrix.flags chooses the CUDA global address space for the cast
                    // pointer, otherwise the local one.
                    gen.bitCast(gen.pointerType(null, llvmSliceType, ((int)matrix.flags & 1) != 0 ? AddressSpace.CUDA_Global : AddressSpace.Local));
                    gen.constInt32(0);
                    xvalueRef.pushTo(gen);
                    gen.writeVecAligned();
                }
                else
                {
                    // Other constant slices store element i of the value at index + slice[i] +
                    // offsetVal, one element at a time.
                    for (int i = 0; i < slice.numel; ++i)
                    {
                        gen.push(data_ptr);
                        gen.push(index);
                        gen.constInt(Convert.ToInt32(slice[i]));
                        gen.addInt();
                        gen.push(offsetVal);
                        gen.addInt();
                        xvalueRef.pushTo(gen);
                        gen.readVecX(i);
                        gen.writeVec();
                    }
                }

                if (cond != null)
                {
                    if (SupportsHighlevelControlFlow())
                    {
                        gen.endControlStructureBlock(ControlStructures.If, null);

                    }
                    else
                    {
                        // The low-level form jumps to the named block and opens it, so emission
                        // continues after the skipped writes.
                        gen.branch(blockName);
                        gen.beginBlock(blockName, true, true);
                    }
                }

                // Returns the written value's type, which after broadcasting is the slice vector
                // type rather than the scalar.
                return xvalueRef.data;
            }

            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!", indices.Length != 1 ? indices.Length : indices[0].length, matrix.num_dims);
        }

        private void EmitIndexIntegerConversion(Ref[] indexRefs)
        {
            // convert actual indices to integers if they are floats;
            // truncation semantics is used!
            for (var i = 0; i < indexRefs.Length; ++i)
            {
                // Only non-integer indices are converted, each replaced in the caller's array by a
                // new Ref of the integer type, e.g. 2.7 becomes 2; callers must read the converted
                // indices back from the array.
                if (!indexRefs[i].data.is_integer())
                {
                    var integer_rt = indexRefs[i].data.as_integer();
                    indexRefs[i].pushTo(gen);
                    gen.f2i(ConvertType(integer_rt), signed: true);
                    indexRefs[i] = new Ref(integer_rt, gen.Pop());
                }
            }
        }

    }
}
