/*
 * Lowers built-in kernel functions to LLVM through the stack-based generator `gen`. Each builtin_
 * method takes argument KRefs and resolves them to Refs with GetRef. It pushes operand values in
 * the order the next generator operation consumes them. It then wraps the value left on top of the
 * stack into result KRefs with MakeRef or MakeMatrix. The methods share the generator stack,
 * compilerSettings, userTypes, sharedMemOffset and the functions table, and several of them
 * delegate to others in the family: pos2indchk reuses pos2ind, and cast dispatches to the
 * registered complex, float and int generators.
 */
using System;
using System.Linq;
using static LLVM.Generated.Core;

using Quasar.Utils;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.LLVM
{
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Allocates an array of a user-defined type on the stack and packs its element count and
        /// pointer into a two-field vector struct. args[0] must be a constant string naming the
        /// type, and args[1] supplies the element count.
        /// </summary>
        private KRef[] builtin_cpu_stackalloc(KRef[] args)
        {
            var var = GetRef(args[0]);
            var size = GetRef(args[1]);

            Contract(var is ConstantRef, "llvm-stackalloc expects constant string");

            // The name is looked up in userTypes, so an unknown type name fails with the
            // dictionary's KeyNotFoundException before any code is emitted.
            string typename = (string)((ConstantRef)var).constValue;
            var udf_type = userTypes[typename];
            // The backend type is registered under the context name and the type name joined by an
            // underscore, so a type T in context C is found as "C_T".
            string qualified_name = string.Format("{0}_{1}",udf_type.GetTypedObjectInfo().context_name, typename);
            var qtype = gen.findType(qualified_name); 
            // The size is pushed twice: arrayAlloc consumes the first copy, and the second copy
            // becomes the count field of the struct built below.
            size.pushTo(this.gen);
            gen.arrayAlloc(qtype);
            size.pushTo(this.gen);
            var vectype = gen.vecType(string.Format("vec[{0}]", qualified_name), qtype); // (size_t, T*)
            gen.make_struct(vectype, 2);
            gen.name("stackdata");

            // The result is typed as a one-dimensional untyped object whose single type parameter
            // is the user type, and it is marked local.
            var result_kref = new KRef(default(KTypeId)) { type_info = new QTypeInfo(QValue.Types.QVT_UNTYPEDOBJECT, 1, default(QTypeInfo.Flags), null) { typeParameters = new QTypeInfo[] { udf_type } }, modifiers = AccessModifiers.local };

            return new KRef[]
            {
                result_kref = MakeRef(result_kref, gen.Pop())
            };
        }

        /// <summary>
        /// Reads the thread count, which the kernel receives as its final parameter, and returns it
        /// as an integer scalar.
        /// </summary>
        private KRef[] builtin_cpu_nThreads(KRef[] args)
        {
            gen.readArg(gen.argCount - 1); // passed as the last argument 

            return new KRef[]
            {
                MakeRef(new KRef(KTypeId.iscalar), gen.Pop())
            };
        }

        /// <summary>
        /// Returns the block size as a 3-component integer vector read from the second-to-last
        /// kernel parameter. The trailing parameters are, from the end: thread count, block size,
        /// grid size.
        /// </summary>
        private KRef[] builtin_cpu_blockDim(KRef[] args)
        {
            gen.readArg(this.gen.argCount - 2); // blocksize is located in the second last position in the parameter list
            return new KRef[]
            {
                MakeRef(new KRef(KTypeId.ivecX, 3), gen.Pop())
            };
        }

        /// <summary>
        /// Returns the grid size as a 3-component integer vector read from the third-to-last kernel
        /// parameter, just before the block size and the thread count.
        /// </summary>
        private KRef[] builtin_cpu_gridDim(KRef[] args)
        {
            gen.readArg(this.gen.argCount - 3); // gridsize is located in the 3rd last position
            return new KRef[]
            {
                MakeRef(new KRef(KTypeId.ivecX, 3), gen.Pop())
            };
        }

        /// <summary>
        /// Converts a multi-dimensional position into a linear index. Judged by the arithmetic,
        /// args[0] holds the per-dimension sizes and args[1] holds the position, which matches how
        /// pos2indchk and ind2pos order their arguments.
        /// </summary>
        private KRef[] builtin_pos2ind(KRef[] args)
        {
            Ref refIndex = GetRef(args[0]);
            Ref refSize = GetRef(args[1]);

            // Both arguments must be integer scalars or integer vectors of equal length, otherwise
            // an ArgumentException is thrown before anything is emitted.
            if (refIndex.data.type != KTypeId.iscalar && refIndex.data.type != KTypeId.ivecX)
                throw new ArgumentException("pos2ind: the first argument should be an integer or an integer vector!");

            if (refSize.data.type != KTypeId.iscalar && refSize.data.type != KTypeId.ivecX)
                throw new ArgumentException("pos2ind: the second argument should be an integer or an integer vector!");

            if (refSize.data.length != refIndex.data.length)
                throw new ArgumentException("pos2ind: the vector lengths of the arguments must match!");

            // With scalar arguments the linear index is simply the position itself, so args[1] is
            // pushed unchanged.
            if (refSize.data.type == KTypeId.iscalar)
            {
                // special case where the vector length is 1.
                refSize.pushTo(this.gen);
            }
            else
            {
                // The accumulator starts at component 0 of args[1], which refSize refers to.
                refSize.pushTo(this.gen);
                gen.readVecX(0);
                // Each step multiplies the accumulator by component i of args[0] and adds
                // component i of args[1]. For sizes (3,4) and position (1,2) this gives 1*4+2 = 6.
                for (int i = 1; i < refSize.data.length; ++i)
                {
                    refIndex.pushTo(this.gen);
                    gen.readVecX(i);
                    gen.mulInt();

                    refSize.pushTo(this.gen);
                    gen.readVecX(i);
                    gen.addInt();
                }

                // The finished index is popped so that it can be written into a freshly allocated
                // integer slot.
                ValueRef index = this.gen.Pop();

                // tag captures the slot pointer produced by alloc. After the store, the pointer is
                // pushed again and loaded, so the returned value is the result of a load from that
                // slot.
                gen.alloc(this.gen.int_TYPE);
                ValueRef sizePtr = gen.tag();

                gen.push(index);
                gen.store();

                gen.push(sizePtr);
                gen.load();
            }

            // Both branches leave exactly one integer on the stack, and it becomes the returned
            // scalar.
            return new KRef[] { MakeRef(new KRef(KTypeId.iscalar), this.gen.Pop()) };
        }

        /// <summary>
        /// A bounds-checked pos2ind. It returns the linear index when every position component lies
        /// in [0, size) and -1 otherwise. args[0] holds the sizes and args[1] holds the position.
        /// </summary>
        private KRef[] builtin_pos2indchk(KRef[] args)
        {
            Ref refSize = GetRef(args[0]);
            Ref refIndex = GetRef(args[1]);

            // Sizes and position must both be integer scalars or both be integer vectors.
            Contract((refIndex.data.type == KTypeId.iscalar && refSize.data.type == KTypeId.iscalar) || (refIndex.data.type == KTypeId.ivecX && refSize.data.type == KTypeId.ivecX),
                "(pos2indchk) type mismatch for input arguments");

            // In the scalar case the condition is 0 <= index && index < size. Each partial result
            // is named so the emitted IR is readable.
            if (refIndex.data.is_scalar())
            {
                refIndex.pushTo(this.gen);
                this.gen.constInt(0);
                this.gen.opLogical(OperatorTypes.OP_GREATEROREQ);
                this.gen.name("lower0");

                refIndex.pushTo(gen);
                refSize.pushTo(gen);
                gen.opLogical(OperatorTypes.OP_LESS);
                this.gen.name("upper0");

                gen.opLogical(OperatorTypes.OP_LOG_AND);
                this.gen.name("bnds0");
            }
            else
            {
                // For each dimension this builds bnds_i = lower_i && upper_i. From i = 1 on, the
                // new term is ANDed with the running result already on the stack, so one combined
                // condition remains after the loop.
                for (int i = 0; i < refIndex.data.length; ++i)
                {
                    refIndex.pushTo(gen);
                    gen.readVecX(i);
                    gen.constInt(0);
                    gen.opLogical(OperatorTypes.OP_GREATEROREQ);
                    this.gen.name(string.Format("lower{0}", i));

                    refIndex.pushTo(gen);
                    gen.readVecX(i);
                    refSize.pushTo(gen);
                    gen.readVecX(i);
                    gen.opLogical(OperatorTypes.OP_LESS);
                    this.gen.name(string.Format("upper{0}", i));

                    gen.opLogical(OperatorTypes.OP_LOG_AND);
                    this.gen.name(string.Format("bnds{0}", i));

                    // Skipping the AND at i = 0 is required because no earlier condition exists
                    // yet to combine with.
                    if (i > 0)
                        gen.opLogical(OperatorTypes.OP_LOG_AND);
                }
            }

            // The combined condition is popped and drives a two-way phi of integer type. For sizes
            // (3,4) and position (1,2) the true branch yields 6; for position (1,5), 5 < 4 fails
            // and the false branch yields -1.
            gen.GeneratePhiExpression(this.gen.Pop(), 
                () =>
                {
                    // The true branch emits the full pos2ind computation inside the branch with
                    // the same args, so that index arithmetic is only evaluated when the check
                    // passes.
                    this.gen.push(GetRef(builtin_pos2ind(args)[0]).value);
                },
                () =>
                {
                    this.gen.constInt(-1);
                }, "pos2indchk", this.gen.int_TYPE, SupportsHighlevelControlFlow());

            return new KRef[] { MakeRef(new KRef(KTypeId.iscalar), this.gen.Pop()) };
        }

        /// <summary>
        /// The inverse of pos2ind: splits a linear index into a position vector using the sizes in
        /// args[0] and the integer index in args[1].
        /// </summary>
        private KRef[] builtin_ind2pos(KRef[] args)
        {
            Ref refSize = GetRef(args[0]);
            Ref refIndex = GetRef(args[1]);

            // Floating-point sizes and a floating-point index are first cast to integers, so
            // callers may pass real-valued arguments.
            if (refSize.data.type == KTypeId.scalar || refSize.data.type == KTypeId.vecX)
            {
                refSize = GetRef(KernelFunctionGenerator.EmitCast(this, refSize.data.ref_id, refSize.data.as_integer()));
            }
            if (refIndex.data.type == KTypeId.scalar)
            {
                refIndex = GetRef(KernelFunctionGenerator.EmitCast(this, refIndex.data.ref_id, refIndex.data.as_integer()));
            }

            if (refSize.data.type != KTypeId.iscalar && refSize.data.type != KTypeId.ivecX)
                throw new ArgumentException("ind2pos: the first argument should be an integer or an integer vector!");

            if (refIndex.data.type != KTypeId.iscalar)
                throw new ArgumentException("ind2pos: the second argument should be an integer");

            // With one dimension the position equals the index, so args[1] is returned as it
            // stands and no code is emitted.
            int dim = refSize.data.length;
            if (dim == 1)
            {
                return new KRef[] { args[1] };
            }

            // A stack slot for an integer vector of length dim receives the components one at a
            // time through indirect writes.
            gen.alloc(this.gen.ivecXtype(dim));
            ValueRef tmp = gen.Pop();

            // The running index stays on top of the stack throughout the loop. It is replaced each
            // iteration by its quotient.
            refIndex.pushTo(gen);
            // Dimensions are peeled from the last one backwards: component i = index % size[i],
            // then index = index / size[i]. For sizes (3,4) and index 6: i = 1 gives 6 % 4 = 2 and
            // 6 / 4 = 1, and the remaining 1 becomes component 0, yielding (1,2).
            for (int i = dim - 1; i >= 1; --i)
            {
                // tag keeps a handle on the current index without popping it, because the index is
                // needed again for the division after the remainder has consumed it.
                ValueRef tmpIndex = this.gen.tag();
                refSize.pushTo(gen);
                gen.readVecX(i);
                gen.opInt(OperatorTypes.OP_REMAINDER);

                // The vector pointer is pushed under the remainder via swap so writeVecXIndirect
                // sees pointer then value. Its result is popped so the stack keeps only the
                // running index.
                gen.push(tmp);
                gen.swap();
                gen.writeVecXIndirect(i);
                gen.Pop();


                gen.push(tmpIndex);
                refSize.pushTo(gen);
                gen.readVecX(i);
                gen.opInt(OperatorTypes.OP_DIVIDE);
            }

            // After the loop the remaining quotient is the outermost coordinate and goes into
            // component 0.
            gen.push(tmp);
            gen.swap();
            gen.writeVecXIndirect(0);
            gen.Pop();

            gen.push(tmp);
            gen.load();

            // The result takes the (possibly cast) size vector's KRef as its type, so its length
            // matches the number of dimensions.
            return new KRef[] { MakeRef(refSize.data, this.gen.Pop()) };
        }

        /// <summary>
        /// Allocates a shared-memory object whose element type is given by args[0]. The remaining
        /// arguments go to EmitMemAllocCall under the name "shared_zeros".
        /// </summary>
        private KRef[] builtin_shared_zeros_T(KRef[] args)
        {
            // At least one argument must follow the type argument; the message counts only those
            // following arguments.
            if (args.Length < 2)
                throw new InvalidOperationException("shared_zeros[T] expects 1 argument!");
            if (args[0].type != KTypeId.type_info)
                throw new InvalidOperationException("shared_zeros[T]: type expected!");

            QTypeInfo referenced_type = args[0].type_info;
            // The allocation is described as a zero-dimensional untyped object parameterised by
            // the requested type.
            QTypeInfo alloc_type = new QTypeInfo(QValue.Types.QVT_UNTYPEDOBJECT, 0) { typeParameters = new QTypeInfo[] { referenced_type } };

            return EmitMemAllocCall(LLVMKernelFunctionGen.AllocationTypes.SharedMemory,
                "shared_zeros", alloc_type, args.Skip(1).ToArray());
        }

        /// <summary>
        /// Same checks and allocation type as shared_zeros[T], differing only in the name passed to
        /// EmitMemAllocCall.
        /// </summary>
        private KRef[] builtin_shared_T(KRef[] args)
        {
            if (args.Length < 2)
                throw new InvalidOperationException("shared[T] expects 1 argument!");
            if (args[0].type != KTypeId.type_info)
                throw new InvalidOperationException("shared[T]: type expected!");

            QTypeInfo referenced_type = args[0].type_info;
            QTypeInfo alloc_type = new QTypeInfo(QValue.Types.QVT_UNTYPEDOBJECT, 0) { typeParameters = new QTypeInfo[] { referenced_type } };

            return EmitMemAllocCall(LLVMKernelFunctionGen.AllocationTypes.SharedMemory,
                "shared", alloc_type, args.Skip(1).ToArray());
        }

        /// <summary>
        /// Resets the shared-memory allocation offset. SetupSharedMemOffset runs first so that
        /// sharedMemOffset refers to a storage slot before zero is stored into it.
        /// </summary>
        private KRef[] builtin_shared_init(KRef[] args)
        {
            if (args.Length != 0)
                throw new InvalidOperationException("shared_init expects 0 arguments!");

            SetupSharedMemOffset();

            gen.push(sharedMemOffset);
            gen.constInt(0);
            gen.store();

            return EmptyKRef.Array;
        }

        /// <summary>
        /// Emits an assertion-failure report carrying the source line and an optional constant
        /// message.
        /// </summary>
        private KRef[] builtin_assert(KRef[] args)
        {
            if (args.Length < 1 || args.Length > 2)
                throw new InvalidOperationException("assert expects one or two arguments!");

            Ref arg = GetRef(args[0]);

            // An integer scalar condition holds when it is non-zero. An integer vector holds when
            // any component is non-zero, because the per-component tests are ORed together. Other
            // types push no condition.
            switch (arg.data.type)
            {
                case KTypeId.iscalar:
                arg.pushTo(gen);
                gen.constInt(0);
                gen.compareInt(IntPredicate.NE); // negation of: ISEQUAL
                break;

                case KTypeId.ivecX:
                for (int i = 0; i < arg.data.length; ++i)
                {
                    arg.pushTo(gen);
                    gen.readVecX(i);
                    gen.constInt32(0);
                    gen.compareInt(IntPredicate.NE);

                    // The first component has nothing to combine with, so the OR is applied from
                    // the second component on.
                    if (i > 0)
                        gen.opInt(OperatorTypes.OP_LOG_OR);
                }
                break;
            }

            // An optional second argument must be of string type, otherwise
            // InvalidOperationException is thrown.
            Ref message = (args.Length > 1) ? GetRef(args[1]) : null;

            if (message != null && message.data.type != KTypeId.@string)
                throw new InvalidOperationException(string.Format("assert: second argument should have type `string` (not {0})!", message.data.ToString()));

            // The log text is "line N" or "line N: message". A string message that is not a
            // compile-time constant raises NotSupportedException.
            if (message == null)
            {
                string logmsg = string.Format("line {0}", debugLineNumber);
                // The condition computed above is still on the generator stack when EmitError is
                // called.
                EmitError(ErrorCodes.AssertionFailed, true, logmsg);
            }
            else if (message is ConstantRef && ((ConstantRef)message).constValue is string)
            {
                string logmsg = string.Format("line {0}: {1}", debugLineNumber, ((ConstantRef)message).constValue);
                EmitError(ErrorCodes.AssertionFailed, true, logmsg);
            }
            else
                throw new NotSupportedException();

            return EmptyKRef.Array;
        }

        /// <summary>
        /// Reinterprets a matrix's data with new dimensions taken from an integer vector. This
        /// requires kernel dynamic memory to be enabled.
        /// </summary>
        private KRef[] builtin_reshape(KRef[] args)
        {
            if (!compilerSettings.EnableKernelDynamicMemory)
                OnDynamicKernelMemoryDisabled("reshape");

            if (args.Length != 2)
                throw new InvalidOperationException("reshape expects exactly two arguments!");

            // The data argument is converted to a dynamic vector first, and args[0] is overwritten
            // with that converted reference.
            args[0] = EmitCastToDynamicVector(args[0]);

            Ref refData = GetRef(args[0]);
            Ref refDims = GetRef(args[1]);

            KRef elemType = refData.data.get_elem_type();
            KRef result;
            // The result type follows the number of dimensions: 1, 2 or 3 give vec, mat or cube,
            // with the complex variants for complex data. An empty dims vector would index
            // position -1 of these arrays.
            if (refDims.data.length <= 3)
            {
                result = new KRef(!refData.data.is_complex() ?
                 new KTypeId[] { KTypeId.vec, KTypeId.mat, KTypeId.cube }[refDims.data.length - 1]
                                    :
                 new KTypeId[] { KTypeId.cvec, KTypeId.cmat, KTypeId.ccube }[refDims.data.length - 1]
                                );
            }

            else
            {
                result = new KRef(refData.data.is_complex() ? KTypeId.cncube : KTypeId.ncube);
                result.num_dims = refDims.data.length;
            }

            // For real, non-cell data the result carries full type information: an untyped object
            // of that rank with the element type as its parameter.
            if (!refData.data.is_complex() && elemType.type != KTypeId.@object)
            {
                result.type_info = new QTypeInfo(QValue.Types.QVT_UNTYPEDOBJECT, refDims.data.length, default(QTypeInfo.Flags), null)
                    {
                        typeParameters = new QTypeInfo[] { elemType.GetTypeInfo() }
                    };
            }

            int dims_dim = refDims.data.length;

            // The dims argument must be an integer vector of at most 3 components. This check
            // throws even though a result type was prepared for higher ranks above.
            if (refDims.data.type != KTypeId.ivecX || dims_dim > 3)
                throw new ArgumentException("reshape: the second argument should be an integer vector of length <= 3.");

            if (elemType.type == KTypeId.@object)
                throw new NotImplementedException("reshape function for cell matrices is not implemented yet!");

            // reshape consumes, in order, the data pointer, the element count and the product of
            // the new dimensions. For dims (2,3) the product pushed is 6.
            EmitMatrixDataPtr(refData);
            EmitMatrixNumel(refData);

            refDims.pushTo(gen);
            gen.readVecX(0);
            for (int i = 1; i < dims_dim; ++i)
            {
                refDims.pushTo(gen);
                gen.readVecX(i);
                gen.opInt(OperatorTypes.OP_MULTIPLY);
            }

            gen.func.reshape();

            // After the call, each new dimension is pushed so that MakeMatrix can build the matrix
            // descriptor from the stack.
            for (int i = 0; i < dims_dim; ++i)
            {
                refDims.pushTo(gen);
                gen.readVecX(i);
            }

            return new KRef[] { MakeMatrix(result) };
        }

        /// <summary>
        /// Duplicates matrix data into new storage via func.copy, then rebuilds a matrix of the
        /// same type from the copied data and the original sizes.
        /// </summary>
        private KRef[] builtin_copy(KRef[] args)
        {
            Contract(args.Length == 1, "Invalid number of arguments for function `copy`!");

            Ref refData = GetRef(args[0]);
            switch (refData.data.type)
            {

                case KTypeId.vec:
                case KTypeId.mat:
                case KTypeId.cube:
                case KTypeId.ncube:
                    {
                        if (!compilerSettings.EnableKernelDynamicMemory)
                            OnDynamicKernelMemoryDisabled("copy");

                        // Only real matrices with scalar elements are supported; cell matrices
                        // throw NotImplementedException.
                        if (refData.data.get_elem_type().type != KTypeId.scalar)
                            throw new NotImplementedException("Copy operation for cell matrices has not been implemented yet!");

                        EmitMatrixDataPtr(refData);
                        EmitMatrixNumel(refData);
                        this.gen.func.copy();
                        for (int i = 0; i < refData.data.num_dims; ++i)
                            EmitMatrixSizeN(refData, i);
                        return new KRef[] { MakeMatrix(refData.data) };
                    }
                case KTypeId.cvec:
                case KTypeId.cmat:
                case KTypeId.ccube:
                case KTypeId.cncube:
                    {
                        if (!compilerSettings.EnableKernelDynamicMemory)
                            OnDynamicKernelMemoryDisabled("copy");

                        EmitMatrixDataPtr(refData);
                        EmitMatrixNumel(refData);
                        // Complex elements occupy two scalars each, so the element count is
                        // doubled before the copy; a 3-element complex vector copies 6 values.
                        this.gen.constInt(2);
                        this.gen.opScalar(OperatorTypes.OP_MULTIPLY);
                        this.gen.func.copy();

                        for (int i = 0; i < refData.data.num_dims; ++i)
                            EmitMatrixSizeN(refData, i);

                        return new KRef[] { MakeMatrix(refData.data) };
                    }
                // Any other type is returned as the argument itself, with no code emitted.
                default:
                    return args;
            }
        }

        /// <summary>
        /// Computes a dot product: a runtime vdotprod call for real matrices, or a pointwise
        /// multiply followed by a sum for the remaining types.
        /// </summary>
        private KRef[] builtin_dotprod(KRef[] args)
        {
            Contract(args.Length == 2, "Invalid number of arguments for function `dotprod`!");

            Ref lhs = GetRef(args[0]);
            Ref rhs = GetRef(args[1]);

            switch (lhs.data.type)
            {
                case KTypeId.vec:
                case KTypeId.mat:
                case KTypeId.cube:
                case KTypeId.ncube:
                    {
                        // Both operands must have the same number of dimensions, and both must
                        // have scalar elements.
                        Contract(lhs.data.num_dims == rhs.data.num_dims, "dotprod: the dimensions of the vectors/matrices do not match!");

                        KRef elemTypeLHS = lhs.data.get_elem_type();

                        if (elemTypeLHS.type != KTypeId.scalar || rhs.data.get_elem_type().type != KTypeId.scalar)
                            throw new NotImplementedException("reshape function for cell matrices is not implemented yet!");

                        // vdotprod consumes, in order, the left data pointer, an element count,
                        // the right data pointer and an element count. The left operand's count is
                        // pushed in both count positions.
                        EmitMatrixDataPtr(lhs);
                        EmitMatrixNumel(lhs);
                        EmitMatrixDataPtr(rhs);
                        EmitMatrixNumel(lhs);
                        this.gen.func.vdotprod();

                        return new KRef[] { MakeRef(new KRef(KTypeId.scalar), this.gen.Pop()) };
                    }

                case KTypeId.cvec:
                case KTypeId.cmat:
                case KTypeId.ccube:
                case KTypeId.cncube:
                    throw new NotImplementedException("dotprod function for complex-valued matrices is not implemented yet!");

                // Fixed-size values are multiplied element by element and then summed. For (1,2)
                // and (3,4) the products (3,8) add up to 11.
                default:
                    {
                        KRefId tmp = EmitBinaryOperation(OperatorTypes.OP_PW_MULTIPLY, args[0], args[1], args[0]);
                        Ref tmpRef = GetRef(tmp);

                        return BuiltinAggregation("dotprod", new KRef[] { tmpRef.data },
                            this.gen.addInt, this.gen.addScalar, this.gen.addComplex);
                    }
            }
        }

        /// <summary>
        /// Pushes the smallest value of the type given in args[0]. For real types this is the most
        /// negative finite value of the scalar precision selected in compilerSettings: double or
        /// float.
        /// </summary>
        private KRef[] builtin_minvalue(KRef[] args)
        {
            KRef arg = args[0];
            if (arg.type != KTypeId.type_info)
                throw new ArgumentException("minvalue: type is expected!");

            KTypeId argType = ExpressionCompiler.GetTypeId(arg.type_info, true);

            switch (argType)
            {
                case KTypeId.scalar:
                    this.gen.constScalar((compilerSettings.typeEnvironment.ScalarType== ScalarTypes.Double)? double.MinValue:float.MinValue);
                    break;
                case KTypeId.cscalar:
                    // For a complex type both the real and the imaginary part get the same
                    // minimum; dup provides the second copy for makeComplex.
                    this.gen.constScalar((compilerSettings.typeEnvironment.ScalarType == ScalarTypes.Double) ? double.MinValue : float.MinValue);
                    this.gen.dup();
                    this.gen.makeComplex();
                    break;

                case KTypeId.iscalar:
                    // Integer width and signedness come from the precision bits of the type flags.
                    // Unsigned types have a minimum of 0, and an unrecognised precision falls back
                    // to int32.
                    switch (arg.GetTypeInfo().flags & QTypeInfo.Flags.Integer_PrecisionMask)
                    {
                        case QTypeInfo.Flags.Integer_int8: this.gen.constInt8(sbyte.MinValue); break;
                        case QTypeInfo.Flags.Integer_int16: this.gen.constInt16(short.MinValue); break;
                        case QTypeInfo.Flags.Integer_int32: this.gen.constInt32(int.MinValue); break;
                        case QTypeInfo.Flags.Integer_int64: this.gen.constInt64(long.MinValue); break;
                        case QTypeInfo.Flags.Integer_uint8: this.gen.constInt8(0); break;
                        case QTypeInfo.Flags.Integer_uint16: this.gen.constInt16(0); break;
                        case QTypeInfo.Flags.Integer_uint32: this.gen.constInt32(0); break;
                        case QTypeInfo.Flags.Integer_uint64: this.gen.constInt64(0); break;
                        default:
                            this.gen.constInt32(int.MinValue);
                            break;
                    }
                    break;

                default:
                    throw new ArgumentException(string.Format("minvalue: the specified type ({0}) is not supported.", arg.type_info.ToString()));
            }

            // The returned KRef keeps the precision of the type argument so that the constant's
            // width is preserved.
            return new KRef[] { MakeRef(new KRef(argType) { precision = arg.precision }, this.gen.Pop()) };
        }

        /// <summary>
        /// Mirror image of minvalue that pushes the largest finite value of the requested type.
        /// </summary>
        private KRef[] builtin_maxvalue(KRef[] args)
        {
            KRef arg = args[0];
            if (arg.type != KTypeId.type_info)
                throw new ArgumentException("maxvalue: type is expected!");

            KTypeId argType = ExpressionCompiler.GetTypeId(arg.type_info, true);

            switch (argType)
            {
                case KTypeId.scalar:
                    this.gen.constScalar((compilerSettings.typeEnvironment.ScalarType == ScalarTypes.Double) ? double.MaxValue : float.MaxValue);
                    break;
                case KTypeId.cscalar:
                    this.gen.constScalar((compilerSettings.typeEnvironment.ScalarType == ScalarTypes.Double) ? double.MaxValue : float.MaxValue);
                    this.gen.dup();
                    this.gen.makeComplex();
                    break;

                case KTypeId.iscalar:
                    switch (arg.GetTypeInfo().flags & QTypeInfo.Flags.Integer_PrecisionMask)
                    {
                        case QTypeInfo.Flags.Integer_int8: this.gen.constInt8(sbyte.MaxValue); break;
                        case QTypeInfo.Flags.Integer_int16: this.gen.constInt16(short.MaxValue); break;
                        case QTypeInfo.Flags.Integer_int32: this.gen.constInt32(int.MaxValue); break;
                        case QTypeInfo.Flags.Integer_int64: this.gen.constInt64(long.MaxValue); break;
                        // For unsigned types, -1 at the given width has all bits set, which is
                        // that type's maximum: for uint8 this is 255.
                        case QTypeInfo.Flags.Integer_uint8: this.gen.constInt8(-1); break;
                        case QTypeInfo.Flags.Integer_uint16: this.gen.constInt16(-1); break;
                        case QTypeInfo.Flags.Integer_uint32: this.gen.constInt32(-1); break;
                        case QTypeInfo.Flags.Integer_uint64: this.gen.constInt64(-1); break;
                        default:
                            this.gen.constInt32(int.MaxValue);
                            break;
                    }
                    break;

                default:
                    throw new ArgumentException(string.Format("maxvalue: the specified type ({0}) is not supported.", arg.type_info.ToString()));
            }

            // As in minvalue, the result keeps the precision of the type argument.
            return new KRef[] { MakeRef(new KRef(argType) { precision = arg.precision }, this.gen.Pop()) };
        }

        private KRef[] builtin_sum(KRef[] args)
        {
            // The aggregate sum is then divided by the length of the first argument. Integer
            // results use integer division, so a sum of 7 over 2 elements gives 3. A vector, matrix
            // or cube has no length here; its runtime mean (vmean) divides by its element count.
            if (args[0].is_vector_or_matrix())
                return BuiltinAggregation("mean", args, this.gen.addInt, this.gen.addScalar, this.gen.addComplex);
            // For other arguments the sum is computed first and then divided by the first
            // argument's length according to the kind of result.
            KRef result = BuiltinAggregation("sum", args, this.gen.addInt, this.gen.addScalar, this.gen.addComplex)[0];

            Ref refValue = GetRef(result);

            if (result.is_integer())
            {
                // turn into a mean
                refValue.pushTo(this.gen);
                this.gen.constInt(args[0].length);
                this.gen.opInt(OperatorTypes.OP_DIVIDE);
            }
            else if (result.is_float())
            {
                // turn into a mean
                refValue.pushTo(this.gen);
                gen.constScalar(args[0].length);
                this.gen.opScalar(OperatorTypes.OP_DIVIDE);
            }
            else
            {
                // turn into a mean
                refValue.pushTo(this.gen);
                // A complex sum is split into real and imaginary parts. Each part is divided by
                // the length separately, and the two parts are recombined with complex.
                gen.func.creal();
                gen.constScalar(args[0].length);
                this.gen.opScalar(OperatorTypes.OP_DIVIDE);

                refValue.pushTo(this.gen);
                gen.func.cimag();
                gen.constScalar(args[0].length);
                this.gen.opScalar(OperatorTypes.OP_DIVIDE);
                gen.func.complex();
            }

            // The result keeps the type of the sum, so an integer input yields an integer mean.
            return new KRef[] { MakeRef(result, this.gen.Pop()) };
        }

        /// <summary>
        /// With two arguments this emits an element-wise maximum using the integer and
        /// floating-point operators. Any other argument count reduces the arguments by aggregation,
        /// and no complex operator is provided.
        /// </summary>
        private KRef[] builtin_max(KRef[] args)
        {
            if (args.Length == 2)
            {
                return BuiltinFunction("max", args, 2, this.gen.func.max, this.gen.func.fmax);
            }
            else
            {
                return BuiltinAggregation("max", args, this.gen.func.max, this.gen.func.fmax, null);
            }
        }

        /// <summary>
        /// Minimum counterpart of builtin_max with the same split between element-wise and
        /// aggregating forms.
        /// </summary>
        private KRef[] builtin_min(KRef[] args)
        {
            if (args.Length == 2)
            {
                return BuiltinFunction("min", args, 2, this.gen.func.min, this.gen.func.fmin);
            }
            else
            {
                return BuiltinAggregation("min", args, this.gen.func.min, this.gen.func.fmin, null);
            }
        }

        /// <summary>
        /// Converts args[0] to the type named by args[1], trying the supported conversions in order
        /// and throwing when none applies.
        /// </summary>
        private KRef[] builtin_cast(KRef[] args)
        {
            if (args.Length != 2)
                throw new InvalidOperationException("cast: expecting 2 arguments!");

            KRef[] result = new KRef[1];

            Ref refData = GetRef(args[0]);
            KRef refType = args[1];

            if (refType.type != KTypeId.type_info)
                throw new InvalidOperationException("cast: type name expected as second argument!");
            // When type information is attached, the kernel type id is recomputed from it so that
            // the checks below compare against the requested type.
            if (refType.type_info != null)
                refType.type = ExpressionCompiler.GetTypeId(refType.type_info, true);

            QTypeInfo castType = refType.GetTypeInfo();
            QTypeInfo fromType = refData.data.GetTypeInfo();

            // Matrix-to-matrix casts must keep the number of dimensions.
            if (refData.data.is_vector_or_matrix() && castType.IsMatrixTypeButNoCell() && refData.data.num_dims != castType.max_dims)
            {
                throw new NotImplementedException("cast: changing the number of dimensions is not implemented yet!");
            }


            // If the types already comply and either both or neither have a fixed length, the
            // value is returned unchanged without emitting code.
            if (castType.SpecificationMatches(fromType) == TypeComparisonResult.Comply && ((fromType.typeLength != null) == (castType.typeLength != null)))
            {
                result[0] = refData.data;
                return result;
            }

            KTypeId castTid = ExpressionCompiler.GetTypeId(castType, true);
            KTypeId fromTid = refData.data.type;

            // Real or integer to complex delegates to the registered complex function. Scalars
            // pass only the value, while vectors pass both arguments and require matching lengths.
            if (fromTid == KTypeId.scalar || fromTid == KTypeId.iscalar)
                if (castTid == KTypeId.cscalar)
                    return functions[(QFunctionKey)"complex"].generator(new KRef[] { args[0] });
            if (fromTid == KTypeId.vecX || fromTid == KTypeId.ivecX)
                if (castTid == KTypeId.cvecX && castType.typeLength.Value == refData.data.length)
                    return functions[(QFunctionKey)"complex"].generator(args);

            // Integer to real delegates to the float function, with the same scalar and vector
            // rules as above.
            if (fromTid == KTypeId.iscalar && castTid == KTypeId.scalar)
                return functions[(QFunctionKey)"float"].generator(new KRef[] { args[0] });
            if (fromTid == KTypeId.ivecX && castTid == KTypeId.vecX && castType.typeLength.Value == refData.data.length) 
                return functions[(QFunctionKey)"float"].generator(args);

            if (fromTid == KTypeId.scalar && castTid == KTypeId.iscalar)
            {
                // A target with explicit integer precision bits is cast directly to that width;
                // otherwise the generic int function is used.
                if ((castType.flags & QTypeInfo.Flags.Integer_PrecisionMask) > 0)
                {
                    return new KRef[] { KernelFunctionGenerator.EmitCast(this, refData.data.ref_id, TypeConverter(refType.type_info)) };
                }
                else
                {
                    return functions[(QFunctionKey)"int"].generator(new KRef[] { args[0] });
                }
            }
            if (fromTid == KTypeId.vecX && castTid == KTypeId.ivecX && castType.typeLength.Value == refData.data.length) 
                return functions[(QFunctionKey)"int"].generator(args);

            // Between integer scalars the cast is emitted only when the precision bits differ,
            // which is tested with XOR under the precision mask.
            if (fromTid == KTypeId.iscalar && castTid == KTypeId.iscalar && ((refData.data.type_info.flags ^ castType.flags) & QTypeInfo.Flags.Integer_PrecisionMask) != 0)
            {
                return new KRef[] { KernelFunctionGenerator.EmitCast(this, refData.data.ref_id, TypeConverter(refType.type_info)) };
            }


            // A dynamic real vector becomes a fixed-length vector by reading elements 0 to
            // length-1 and packing them. The target's length decides how many elements are read.
            if (fromTid == KTypeId.vec)
            {
                KRef elemType = refData.data.get_elem_type();

                if (elemType.type == KTypeId.scalar && castTid == KTypeId.vecX)
                {
                    for (int i = 0; i < refType.length; ++i)
                    {
                        Ref elem = GetRef(EmitMatrixElementRead(refData.data, new KRef[] { EmitConstant(i) }));
                        elem.pushTo(this.gen);
                    }
                    this.gen.make_vecX(ConvertType(refType), refType.length, false);

                    return new KRef[] { MakeRef(refType, this.gen.Pop()) };
                }
            }
            if (fromTid == KTypeId.vec)
            {
                KRef elemType = refData.data.get_elem_type();

                if (elemType.type == KTypeId.iscalar && castTid == KTypeId.ivecX)
                {
                    for (int i = 0; i < refType.length; ++i)
                    {
                        Ref elem = GetRef(EmitMatrixElementRead(refData.data, new KRef[] { EmitConstant(i) }));
                        elem.pushTo(this.gen);
                    }
                    this.gen.make_vecX(ConvertType(refType), refType.length, false);

                    return new KRef[] { MakeRef(refType, this.gen.Pop()) };
                }
            }
            // The complex variant packs elements the same way but marks the fixed vector as
            // complex.
            if (fromTid == KTypeId.cvec && castTid == KTypeId.cvecX)
            {
                for (int i = 0; i < refType.length; ++i)
                {
                    Ref elem = GetRef(EmitMatrixElementRead(refData.data, new KRef[] { EmitConstant(i) }));
                    elem.pushTo(this.gen);
                }
                this.gen.make_vecX(ConvertType(refType), refType.length, true);

                return new KRef[] { MakeRef(refType, this.gen.Pop()) };
            }


            // Fixed vectors cast to vec become dynamic vectors unless the target type is marked
            // local, in which case a static vector is produced.
            if (fromTid == KTypeId.vecX && castTid == KTypeId.vec)
            {
                KRef elemType = args[0].get_elem_type();

                if (elemType.type == KTypeId.scalar)
                {
                    if ((castType.access_modifier & AccessModifiers.local) == 0)
                        return new KRef[] { EmitCastToDynamicVector(refData.data) };
                    else
                        return new KRef[] { EmitCastToStaticVector(refData.data) };
                }
            }
            if (fromTid == KTypeId.ivecX && castTid == KTypeId.vec)
            {
                KRef elemType = args[0].get_elem_type();

                if (elemType.type == KTypeId.iscalar)
                {
                    if ((castType.access_modifier & AccessModifiers.local) == 0)
                        return new KRef[] { EmitCastToDynamicVector(refData.data) };
                    else
                        return new KRef[] { EmitCastToStaticVector(refData.data) };
                }
            }
            if (fromTid == KTypeId.cvecX && castTid == KTypeId.vec)
            {
                KRef elemType = args[0].get_elem_type();

                if (elemType.type == KTypeId.cscalar)
                {
                    if ((castType.access_modifier & AccessModifiers.local) == 0)
                        return new KRef[] { EmitCastToDynamicVector(refData.data) };
                    else
                        return new KRef[] { EmitCastToStaticVector(refData.data) };
                }
            }

            // Casting vectors to matrices or cubes of fixed size throws NotImplementedException.
            if ((fromTid == KTypeId.vecX || fromTid == KTypeId.vec) && (castTid == KTypeId.mat && castType.fixedMatrixSize != null)
                || (fromTid == KTypeId.cvecX || fromTid == KTypeId.cvec) && (castTid == KTypeId.cmat && castType.fixedMatrixSize != null))
                throw new NotImplementedException("cast: casting to a fixed-size matrix is not implemented yet!");

            if ((fromTid == KTypeId.vecX || fromTid == KTypeId.vec) && (castTid == KTypeId.cube && castType.fixedMatrixSize != null)
                || (fromTid == KTypeId.cvecX || fromTid == KTypeId.cvec) && (castTid == KTypeId.ccube && castType.fixedMatrixSize != null))
                throw new NotImplementedException("cast: casting to a fixed-size cube is not implemented yet!");


            // The last fallback accepts complying types even when their fixed-length status
            // differs, returning the value unchanged.
            if (castType.SpecificationMatches(fromType) == TypeComparisonResult.Comply)
            {
                result[0] = refData.data;
                return result;
            }

            throw new InvalidOperationException(string.Format("cast: casting from `{0}` to `{1}` is not supported!", fromType.ToString(), castType.ToString()));
        }
    }
}
