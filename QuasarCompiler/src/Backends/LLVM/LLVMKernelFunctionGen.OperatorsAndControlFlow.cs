/*
 * Generates LLVM code for a kernel's arithmetic, aggregate construction, sequences, returns and
 * branches through the stack-based builder `gen`. Operand references are pushed, an operation
 * consumes them, and the result is popped and wrapped in a new reference by MakeRef. Binary
 * operations dispatch on the pair of operand types: they broadcast scalars over vectors, and they
 * promote integers or real values to match float or complex operands, sometimes recursing after a
 * cast. Branches and switches record their target labels in referencedLabels and switchEndMarkers
 * and raise functionComplexity through ComplexityHint, which only ever keeps the maximum. Matrices
 * are built as struct pointers, and user classes become named LLVM struct types.
 */
using System;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.TypeSystem;
using static LLVM.Generated.Core;
using LLVM.Generated;
using Quasar.Runtime;

namespace Quasar.Compiler.Backends.LLVM
{
	public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
	{
		// precision bits of integer types that differ from the native 32-bit signed integer
		private const int NonNativeIntPrecisionMask = 0xF000;

		// precision bits of the unsigned integer types
		private const int UnsignedPrecisionMask = 0xE000;

		/// <summary>
		/// Returns the id of a reference holding `val1 op val2` typed as typeR. When both resolved
		/// operands have the same data type, they are pushed once and a single typed operation
		/// consumes them. Otherwise the mixed branch handles scalar/vector broadcasting and
		/// real/complex combinations. Every path leaves its result on top of the builder stack, and
		/// the final MakeRef pops it; the matrix and complex-vector paths return early after
		/// building their own result.
		/// </summary>
		public KRefId EmitBinaryOperation (OperatorTypes op, KRef val1, KRef val2, KRef typeR)
		{
            num_statements++;
            // Example: 7 / 2 with a float result type casts both operands to float first, so the
            // division yields 3.5 rather than the integer quotient 3.
            if ((op == OperatorTypes.OP_DIVIDE || op == OperatorTypes.OP_PW_DIVIDE) && val1.is_integer() && val2.is_integer() && typeR.is_float())
            {
                // always promote int types to float for the division operation
                val1 = KernelFunctionGenerator.EmitCast(this, val1.ref_id, val1.as_float());
                val2 = KernelFunctionGenerator.EmitCast(this, val2.ref_id, val2.as_float());
            }

            // The operands are resolved with the other operand passed alongside, and the argument
            // order is swapped for the second call, so refA is always the left operand and refB
            // the right.
            Ref refA = GetRef(val1, val2);
			Ref refB = GetRef(val2, val1);

            if (refA.data.type == refB.data.type)
            {
                refA.pushTo(gen);
                refB.pushTo(gen);

                switch (val1.type)
                {
                    case KTypeId.scalar:
                        gen.opScalar(op);
                        break;

                    case KTypeId.vecX:
                        gen.opScalar(op, refA.data.length);
                        break;

                    case KTypeId.iscalar:
                        // The stack holds [A, B]. Popping B leaves A on top, so A can be widened
                        // to the common integer type before B is pushed again and widened in turn.
                        gen.Pop();
                        // Both operands are brought to the larger of the two integer types before
                        // the operation, so neither operand is truncated by it.
                        TypeRef intType = ConvertType(largerIntType(refA.data, refB.data));
                        if (((int)refA.data.precision & NonNativeIntPrecisionMask) > 0)
                            gen.i2i(intType);
                        refB.pushTo(gen);
                        if (((int)refB.data.precision & NonNativeIntPrecisionMask) > 0)
                            gen.i2i(intType);
                        gen.opInt(op);
                        // The result stays in the common integer type unless typeR itself carries
                        // non-native precision bits, in which case it is converted to typeR's own
                        // integer type.
                        if (((int)typeR.precision & NonNativeIntPrecisionMask) > 0)
                            gen.i2i(ConvertType(typeR));
                        break;

                    case KTypeId.ivecX:
                        gen.opInt(op, refA.data.length);
                        break;

                    case KTypeId.cscalar:
                        gen.opComplex(op);
                        break;

                    case KTypeId.cvecX:
                        // Complex vectors are combined one element at a time: component i of each
                        // operand is read as a complex value, combined, and unpacked back into
                        // scalars. make_vecX then gathers all the unpacked results into the result
                        // vector.
                        for (int i = 0; i < refA.data.length; i++)
                        {
                            refA.pushTo(gen);
                            gen.readCVecX(i, true);
                            refB.pushTo(gen);
                            gen.readCVecX(i, true);
                            gen.opComplex(op);
                            gen.unpackComplex();
                        }
                        gen.make_vecX(ConvertType(typeR), refB.data.length, true);
                        return MakeRef(typeR, gen.Pop()).ref_id;

                    case KTypeId.typed_object:
                        // Objects may only be compared as pointer references, which is emitted as
                        // an integer operation on the two pointers.
                        Contract(val1.is_pointerref() && val2.is_pointerref(), "only reference comparison is currently supported!");
                        gen.opInt(op);
                        break;

                    case KTypeId.mat:
                        if (op != OperatorTypes.OP_MULTIPLY)
                            throw new KernelFunctionGeneratorException("The operation `{0}` with operands of type `{1}` and `{2}` is not supported!",
                                Utils.ToCustomString(op), val1.ToString(), val2.ToString());

                        // matrix multiplication
                        EmitMatrixDataPtr(refA);
                        // mmult takes both data pointers followed by the sizes of A and then B,
                        // with size 0 before size 1 for each matrix.
                        EmitMatrixDataPtr(refB);
                        EmitMatrixSizeN(refA, 0);
                        EmitMatrixSizeN(refA, 1);
                        EmitMatrixSizeN(refB, 0);
                        EmitMatrixSizeN(refB, 1);
                        gen.func.mmult();
                        // The product's sizes are then pushed: rows of A and columns of B. For
                        // example, 3x4 times 4x2 gives 3 and 2.
                        EmitMatrixSizeN(refA, 0);
                        EmitMatrixSizeN(refB, 1);
                        // A 2-D matrix struct packs num_dims + 1 = 3 stack values: the mmult
                        // result and the two sizes just pushed.
                        return MakeMatrix(numDims: 2, elemTypeId: KTypeId.scalar, isDynamicMem: true).ref_id;

                    default:
                        throw new KernelFunctionGeneratorException("The operation `{0}` with operands of type `{1}` and `{2}` is not supported!",
                            Utils.ToCustomString(op), val1.ToString(), val2.ToString());
                }
            }
            else
            {
                if (refA.data.is_scalar() && refB.data.is_vecX())
                {
                    int length = typeR.length;
                    // This path is taken when the scalar has exactly the vector's element type.
                    // Mismatched real and complex pairs fall through to the dedicated branches
                    // below.
                    if (refA.data.SameType(refB.data.get_elem_type()))
                    {
                        // Real result: the scalar is repeated `length` times into a vector, and
                        // one vector operation follows. The scalar stays on the left, so 1 - v
                        // gives 1 - v[i] for each element.
                        if (!typeR.is_complex())
                        {
                            // replicate the scalar into a vector
                            for (int i = 0; i < length; i++)
                                refA.pushTo(gen);
                            gen.make_vecX(ConvertType(typeR), length, typeR.is_complex());
                            refB.pushTo(gen);

                            switch (refA.data.type)
                            {
                                case KTypeId.iscalar:
                                    gen.opInt(op, length);
                                    break;
                                case KTypeId.scalar:
                                    gen.opScalar(op, length);
                                    break;
                                case KTypeId.cscalar:
                                    throw new KernelFunctionGeneratorException("cscalar vectorization operations not complemented");
                            }
                        }
                        else
                        {
                            // Complex result: each element is read from the vector and combined
                            // with the scalar separately. Complex results are unpacked so that
                            // make_vecX can rebuild the vector from scalar parts.
                            for (int i = 0; i < length; i++)
                            {
                                refA.pushTo(gen);
                                refB.pushTo(gen);
                                if (refA.data.is_complex())
                                    gen.readCVecX(i, true);
                                else
                                    gen.readVecX(i);

                                switch (refA.data.type)
                                {
                                    case KTypeId.iscalar:
                                        gen.opInt(op);
                                        break;
                                    case KTypeId.scalar:
                                        gen.opScalar(op);
                                        break;
                                    case KTypeId.cscalar:
                                        gen.opComplex(op);
                                        gen.unpackComplex();
                                        break;
                                }
                            }
                            gen.make_vecX(ConvertType(typeR), length, typeR.is_complex());
                        }
                    }
                    else if (refA.data.type == KTypeId.cscalar && refB.data.type == KTypeId.vecX)
                    {
                        // A complex scalar combined with a real vector always gives a complex
                        // vector. Each real element is the right operand of opComplexReal.
                        for (int i = 0; i < length; i++)
                        {
                            refA.pushTo(gen);
                            refB.pushTo(gen);
                            gen.readVecX(i);
                            gen.opComplexReal(op);
                            gen.unpackComplex();
                        }
                        gen.make_vecX(ConvertType(typeR), length, true);
                    }
                    else if (refA.data.type == KTypeId.scalar && refB.data.type == KTypeId.cvecX)
                    {
                        for (int i = 0; i < length; i++)
                        {
                            refA.pushTo(gen);
                            refB.pushTo(gen);
                            gen.readCVecX(i, true);
                            gen.opRealComplex(op);
                            gen.unpackComplex();
                        }
                        gen.make_vecX(ConvertType(typeR), length, true);
                    }
                    else
                        Contract(false, "Operands must have the same type for binary operation!");

                    // If the vector is a constant whose value is a sequence, adding a scalar keeps
                    // a PackedVectorIndexRef that records the scalar offset beside the computed
                    // vector. If the vector was already such an index, the offsets are added as
                    // integers: an existing offset of 2 plus a scalar of 5 records 7.
                    if (op == OperatorTypes.OP_ADD)
                    {
                        // adding a scalar to a constant sequence gives a packed vector index
                        ConstantRef constRef = refB as ConstantRef;
                        int seqOffset;
                        if (constRef != null && IsSequence(constRef.constValue as Matrix, out seqOffset) && refA.data.is_scalar())
                        {
                            PackedVectorIndexRef indexRef = constRef as PackedVectorIndexRef;
                            refA.pushTo(gen);
                            if (indexRef != null)
                            {
                                gen.push(indexRef.offset);
                                gen.addInt();
                            }
                            // The offset is on top of the stack, so it is popped first. The second
                            // Pop then takes the vector sum computed above, which must still lie
                            // beneath the offset.
                            ValueRef offset = gen.Pop();
                            return MakeRef(new PackedVectorIndexRef(typeR, gen.Pop(), offset, constRef.constValue)).ref_id;
                        }
                    }
                    return MakeRef(typeR, gen.Pop()).ref_id;
                }

                // This mirrors the case above with the vector as the left operand. The vector is
                // pushed before the broadcast scalar so that operand order is kept, for example v
                // - 1.
                if (refA.data.is_vecX() && refB.data.is_scalar())
                {
                    int length = typeR.length;
                    if (refB.data.SameType(refA.data.get_elem_type()))
                    {
                        if (!typeR.is_complex())
                        {
                            refA.pushTo(gen);
                            // replicate the scalar into a vector
                            for (int i = 0; i < length; i++)
                                refB.pushTo(gen);
                            gen.make_vecX(ConvertType(typeR), length, typeR.is_complex());

                            switch (refB.data.type)
                            {
                                case KTypeId.iscalar:
                                    gen.opInt(op, length);
                                    break;
                                case KTypeId.scalar:
                                    gen.opScalar(op, length);
                                    break;
                                case KTypeId.cscalar:
                                    throw new KernelFunctionGeneratorException("cscalar vectorization operations not complemented");
                            }
                        }
                        else
                        {
                            // The complex result is built element by element, with the vector
                            // element pushed before the scalar so the vector stays the left
                            // operand.
                            for (int i = 0; i < refA.data.length; i++)
                            {
                                refA.pushTo(gen);
                                if (refB.data.is_complex())
                                    gen.readCVecX(i, true);
                                else
                                    gen.readVecX(i);
                                refB.pushTo(gen);

                                switch (refB.data.type)
                                {
                                    case KTypeId.iscalar:
                                        gen.opInt(op);
                                        break;
                                    case KTypeId.scalar:
                                        gen.opScalar(op);
                                        break;
                                    case KTypeId.cscalar:
                                        gen.opComplex(op);
                                        gen.unpackComplex();
                                        break;
                                }
                            }
                            gen.make_vecX(ConvertType(typeR), refA.data.length, typeR.is_complex());
                        }
                    }
                    else if (refA.data.type == KTypeId.vecX && refB.data.type == KTypeId.cscalar)
                    {
                        // A real vector combined with a complex scalar goes through opRealComplex
                        // per element, and the result is a complex vector.
                        for (int i = 0; i < refA.data.length; i++)
                        {
                            refA.pushTo(gen);
                            gen.readVecX(i);
                            refB.pushTo(gen);
                            gen.opRealComplex(op);
                            gen.unpackComplex();
                        }
                        gen.make_vecX(ConvertType(typeR), refA.data.length, true);
                    }
                    else if (refA.data.type == KTypeId.cvecX && refB.data.type == KTypeId.scalar)
                    {
                        for (int i = 0; i < refA.data.length; i++)
                        {
                            refA.pushTo(gen);
                            gen.readCVecX(i, true);
                            refB.pushTo(gen);
                            gen.opComplexReal(op);
                            gen.unpackComplex();
                        }
                        gen.make_vecX(ConvertType(typeR), refA.data.length, true);
                    }
                    else
                        Contract(false, "Operands must have the same type for binary operation!");

                    // For vector + scalar, a constant sequence on the left becomes a packed index
                    // in the same way as the scalar + vector case.
                    if (op == OperatorTypes.OP_ADD)
                    {
                        // adding a scalar to a constant sequence gives a packed vector index
                        ConstantRef constRef = refA as ConstantRef;
                        int seqOffset;
                        if (constRef != null && IsSequence(constRef.constValue as Matrix, out seqOffset))
                        {
                            PackedVectorIndexRef indexRef = constRef as PackedVectorIndexRef;
                            refB.pushTo(gen);
                            if (indexRef != null)
                            {
                                gen.push(indexRef.offset);
                                gen.addInt();
                            }
                            ValueRef offset = gen.Pop();
                            return MakeRef(new PackedVectorIndexRef(typeR, gen.Pop(), offset, constRef.constValue)).ref_id;
                        }
                    }
                    return MakeRef(typeR, gen.Pop()).ref_id;
                }

                // Mixed real and complex scalars keep their sides. The real-left or complex-left
                // variant of the operation is chosen to match the operand order.
                if (refA.data.type == KTypeId.scalar && refB.data.type == KTypeId.cscalar)
                {
                    refA.pushTo(gen);
                    refB.pushTo(gen);
                    gen.opRealComplex(op);
                }
                else if (refA.data.type == KTypeId.cscalar && refB.data.type == KTypeId.scalar)
                {
                    refA.pushTo(gen);
                    refB.pushTo(gen);
                    gen.opComplexReal(op);
                }
                else if (refA.data.type == KTypeId.iscalar && refB.data.type == KTypeId.cscalar)
                {
                    refA.pushTo(gen);
                    // The integer operand is converted to the scalar float type before the complex
                    // operation. The signed or unsigned conversion is chosen from its precision
                    // bits.
                    gen.i2f(gen.scalar_TYPE, IsSigned(refA.data));
                    refB.pushTo(gen);
                    gen.opRealComplex(op);
                }
                else if (refA.data.type == KTypeId.cscalar && refB.data.type == KTypeId.iscalar)
                {
                    refA.pushTo(gen);
                    refB.pushTo(gen);
                    gen.i2f(gen.scalar_TYPE, IsSigned(refB.data));
                    gen.opComplexReal(op);
                }
                else if (refA.data.type == KTypeId.cvecX && refB.data.type == KTypeId.vecX)
                {
                    // The real vector is cast to a complex vector, and the operation is retried.
                    // The recursive call then finds equal types and takes the element-wise cvecX
                    // path.
                    val2 = KernelFunctionGenerator.EmitCast(this, refB.data.ref_id, refB.data.as_complex());
                    return EmitBinaryOperation(op, val1, val2, typeR);
                }
                else if (refA.data.type == KTypeId.vecX && refB.data.type == KTypeId.cvecX)
                {
                    val1 = KernelFunctionGenerator.EmitCast(this, refA.data.ref_id, refA.data.as_complex());
                    return EmitBinaryOperation(op, val1, val2, typeR);
                }
                else
                    Contract(false, "Operands must have the same type for binary operation (got `{0}` and `{1}`)!", val1.ToString(), val2.ToString());
            }

            // Results from the same-type switch and the mixed scalar cases are taken from the top
            // of the stack here.
            return MakeRef(typeR, gen.Pop()).ref_id;
        }
		/// <summary>
		/// Treats an integer type as unsigned when any bit of UnsignedPrecisionMask is set in its
		/// precision, and as signed otherwise. The result selects signed or unsigned
		/// integer-to-float conversion.
		/// </summary>
		private static bool IsSigned (KRef type)
		{
			if (((int)type.precision & UnsignedPrecisionMask) > 0)
				return false;
			
			// default is signed
			return true;
		}
		/// <summary>
		/// Chooses the matrix type id from the dimension count: 1, 2 and 3 map to vec, mat and
		/// cube, or to their complex variants, and anything above 3 maps to ncube or cncube.
		/// numDims must be at least 1, because 0 would index memTypeIds at -1. Integer elements are
		/// recorded in type_info as a scalar type with an Int type parameter.
		/// </summary>
		private KRef MakeMatrix (int numDims, KTypeId elemTypeId = KTypeId.scalar, bool isDynamicMem = true)
		{
            KTypeId[] memTypeIds = 
                elemTypeId == KTypeId.cscalar ? new KTypeId[] { KTypeId.cvec, KTypeId.cmat, KTypeId.ccube } :
                new KTypeId[] { KTypeId.vec, KTypeId.mat, KTypeId.cube };

            KRef typeR = new KRef(numDims <= 3 ? memTypeIds[numDims - 1] : (elemTypeId != KTypeId.cscalar ? KTypeId.ncube : KTypeId.cncube)) { num_dims = numDims };

			if (elemTypeId == KTypeId.iscalar)
				typeR.type_info = new QTypeInfo (QValue.Types.QVT_SCALAR, 1) {
					typeParameters = new QTypeInfo[] { QTypeInfo.Int }
				};

			return MakeMatrix (typeR, isDynamicMem, isSharedMem: false);
		}
		/// <summary>
		/// Packs num_dims + 1 values already on the builder stack into a struct pointer of the
		/// matrix type. Callers must push them beforehand, for example the data and two sizes for
		/// 2-D. useDynamicMem is only ever set here, never cleared. The shared-address-space flag
		/// is added only when the target lacks a generic address space.
		/// </summary>
		private KRef MakeMatrix (KRef typeR, bool isDynamicMem = true, bool isSharedMem = false)
		{
			useDynamicMem |= isDynamicMem;
			if (isSharedMem && !supportsGenericAddressSpace)
				// update the flags
				typeR.flags |= KRef.Flags.SharedAddressSpace;

			gen.make_struct_ptr (ConvertType (typeR), typeR.num_dims + 1);

            return MakeRef(new VariableRef(typeR, gen.Pop()) { isSharedMemAddr = isSharedMem });
		}
		/// <summary>
		/// Builds a short vector from scalar items. Each item must be a length-1 vector; anything
		/// else throws. The three type flags start true and are cleared by any item not of that
		/// kind, so they end true only if every item matches. Each item is pushed as it is checked.
		/// </summary>
		public KRef EmitMatrixConstructor (KRef[] items)
		{
            Ref[] itemRefs = new Ref[items.Length];

            // vector components should be scalars
            bool allitems_int = true, allitems_real = true, allitems_complex = true;
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].is_vec_of_length(1))
                    itemRefs[i] = GetRef(items[i]);
                else
                    throw new KernelFunctionGeneratorException ("Matrix construction inside a kernel function is not supported.");

                allitems_int &= items[i].is_integer();
                allitems_real &= items[i].is_float();
                allitems_complex &= items[i].is_complex();

                itemRefs[i].pushTo (gen);

                // after setting the real part, set also the imaginary part
                if (allitems_complex)
                {
                    // A complex item contributes two scalars, its real part and then its imaginary
                    // part, so a vector of n complex items is built from 2n pushed values.
                    gen.func.creal();
                    itemRefs[i].pushTo(gen);
                    gen.func.cimag();
                }
            }

            // Mixing kinds fails here; for example, an integer item and a real item leave all
            // three flags false.
            Contract (allitems_int || allitems_real || allitems_complex, "Matrix constructor: all arguments should have the same type!");

            TypeRef vecXtype;
            KRef vecType;
            if (allitems_int)
            {
                vecXtype = gen.ivecXtype (items.Length);
                vecType = new KRef(KTypeId.ivecX, items.Length);
            }
            else if (allitems_real)
            {
                vecXtype = gen.vecXtype(items.Length);
                vecType = new KRef(KTypeId.vecX, items.Length);
            }
            else
            {
                vecXtype = gen.cvecXtype(items.Length);
                vecType = new KRef(KTypeId.cvecX, items.Length);
            }

            gen.make_vecX(vecXtype, items.Length, allitems_complex);
            return MakeRef(vecType, gen.Pop());
		}
		/// <summary>
		/// Constructs a matrix of the given type and dimensions as a zero-filled allocation, and
		/// returns the first reference produced by the allocation call.
		/// </summary>
		public KRef EmitMatrixConstructor (QTypeInfo matrixType, KRef[] dims)
		{
			return EmitMemAllocCall (AllocationTypes.Zeros, matrixType.ToString (), matrixType, args: dims)[0];
		}
		/// <summary>
		/// A step whose id is Undefined is treated as absent, which means a step of 1. When all
		/// bounds are constants, the sequence is computed during compilation. Otherwise a runtime
		/// sequence is emitted, but only if dynamic kernel memory is enabled; without it the method
		/// throws.
		/// </summary>
		public KRef EmitSequence (KRef start, KRef end, /* nullable */ KRef step)
		{
            Ref varStart = GetRef(start), varEnd = GetRef(end), varStep = !step.ref_id.Equals(KRefId.Undefined) ? GetRef(step) : null;

			if (varStart is ConstantRef && varEnd is ConstantRef
			    && (varStep == null || varStep is ConstantRef)) {
				Contract (varStart.data.SameType (varEnd.data) && (varStep == null || varStart.data.SameType (varStep.data)), "Sequence: all elements should have the same type!");

				double valStart = Convert.ToDouble (((ConstantRef)varStart).constValue);
                double valEnd = Convert.ToDouble(((ConstantRef)varEnd).constValue);
                double valStep = varStep != null ? Convert.ToDouble(((ConstantRef)varStep).constValue) : 1;

				// The values are stored twice: as IR constants pushed for make_vecX, and in a
				// managed array that becomes the ConstantRef's Matrix value.
				int lengthSeq = Math2.CalcSequenceLength (valStart, valEnd, valStep);
				System.Array arr;

                // The element kind follows the start value alone; the contract above guarantees
                // that end and step share its type.
                bool isInteger = varStart.data.type == KTypeId.iscalar;
                if (isInteger)
                {
                    int[] ivals = new int[lengthSeq];
                    arr = ivals;
                    for (int i = 0; i < lengthSeq; i++)
                    {
                        // The start and the step are truncated to int before multiplying. With
                        // start 0, step 2 and a length of 4, the values are 0, 2, 4 and 6.
                        ivals[i] = (int)valStart + i * (int)valStep;
                        gen.constInt((int)valStart + i * (int)valStep);
                    }
                }
                else
                {
                    double[] vals = new double[lengthSeq];
                    arr = vals;
                    for (int i = 0; i < lengthSeq; i++)
                    {
                        vals[i] = valStart + i * valStep;
                        gen.constScalar(valStart + i * valStep);
                    }
                }

                gen.make_vecX(isInteger ? gen.ivecXtype(lengthSeq) : gen.vecXtype(lengthSeq), lengthSeq);
                // The constant is kept as a 1 x length Matrix. This is what lets
                // EmitBinaryOperation recognise a constant sequence when it builds packed vector
                // indices.
                ConstantRef val = new ConstantRef(new KRef(isInteger ? KTypeId.ivecX : KTypeId.vecX, lengthSeq),
                    gen.Pop(), new Matrix(arr, 1, lengthSeq));

                return MakeRef(val);
			} else if (compilerSettings.EnableKernelDynamicMemory)
                return EmitDynamicSequence(varStart, varEnd, varStep);
            else
				throw new KernelFunctionGeneratorException ("Arithmetic in sequence generation currently not supported in __kernel__ context. You may obtain this functionality by enabling the dynamic kernel memory compiler setting.");

		}
        /// <summary>
        /// Emits a call that builds the sequence at run time, and marks the function as using
        /// dynamic memory. Integer bounds and steps are cast to float, so all arithmetic here is in
        /// scalar precision.
        /// </summary>
        protected KRef EmitDynamicSequence(Ref varStart, Ref varEnd, Ref varStep)
        {
            useDynamicMem = true;

            // ensure double precision
            if (varStart.data.type == KTypeId.iscalar)
                varStart = GetRef(KernelFunctionGenerator.EmitCast(this, varStart.data.ref_id, varStart.data.as_float()));
            if (varEnd.data.type == KTypeId.iscalar)
                varEnd = GetRef(KernelFunctionGenerator.EmitCast(this, varEnd.data.ref_id, varEnd.data.as_float()));
            if (varStep != null && varStep.data.type == KTypeId.iscalar)
                varStep = GetRef(KernelFunctionGenerator.EmitCast(this, varStep.data.ref_id, varStep.data.as_float()));

            // The call arguments are pushed as start, end and step, where a missing step is pushed
            // as the constant 1.
            varStart.pushTo(gen);
            varEnd.pushTo(gen);
            if (varStep != null)
                varStep.pushTo(gen);
            else
                gen.constScalar(1);
            // push the length
            varEnd.pushTo(gen);
            varStart.pushTo(gen);
            gen.opScalar(OperatorTypes.OP_SUB);
            if (varStep != null)
            {
                varStep.pushTo(gen);
                gen.opScalar(OperatorTypes.OP_DIVIDE);
            }

            gen.constScalar(1);
            gen.opScalar(OperatorTypes.OP_ADD);
            gen.f2i(gen.int_TYPE, true);

            // The value from gen.tag() is taken before the seq call and pushed again after it.
            ValueRef tag = gen.tag();
            // generate the sequence by a call to the dynamic sequence function
            gen.func.seq(); 
            gen.push(tag);

            // A 1-D matrix struct packs num_dims + 1 = 2 stack values into the sequence's matrix
            // reference.
            return MakeMatrix(numDims: 1, elemTypeId: KTypeId.scalar, isDynamicMem: true);
        }
		/// <summary>
		/// Selects between two already computed values. The condition and both values are pushed
		/// before condIf, so the true and false expressions are both evaluated in full. The
		/// condition must be integer typed, and both values must share a type id; the result
		/// reference takes the type of expr_true.
		/// </summary>
		public KRef EmitConditionalIf (KRef condition, KRef expr_true, KRef expr_false)
		{
            Ref refCondition = GetRef(condition), refTrue = GetRef(expr_true), refFalse = GetRef(expr_false);
            Contract(condition.type == KTypeId.iscalar, "Conditional if: condition should be integer!");
            Contract(expr_true.type == expr_false.type, "Conditional if: both operands should have the same type!");

            refCondition.pushTo(gen);
            refTrue.pushTo(gen);
            refFalse.pushTo(gen);

            gen.condIf();
            return MakeRef(expr_true, gen.Pop());
		}
		/// <summary>
		/// Each keyword counts as one statement. Synchronization sets useSynchronization and raises
		/// the complexity hint. The error keyword accepts exactly one argument, which must be a
		/// constant string. Print is forwarded as an ordinary function call, and any keyword not
		/// listed throws.
		/// </summary>
		public void EmitKeyword (KeywordTypes keyword, KRef[] args)
		{
            num_statements++;
			switch (keyword) {
                case KeywordTypes.KW_SYNCTHREADS:
				    useSynchronization = true;
				    gen.func.barrier();
				    ComplexityHint (COMPLEXITY_SYNCHRONIZATION);
				    break;

                case KeywordTypes.KW_ERROR:
                    if (args.Length != 1 || !(GetRef(args[0]) is ConstantRef) || !(((ConstantRef)GetRef(args[0])).constValue is string))
                        throw new KernelFunctionGeneratorException("error function: only constant string expression is currently supported!");

                    var val = ((ConstantRef)GetRef(args[0])).constValue;
                    string msg = (string)val;
                    EmitError (ErrorCodes.UserError, false, msg);
                    break;

                case KeywordTypes.KW_RETURN:
                    // list default output args if function declaration misses them
					EmitSafeReturn(outArgs.Select(arg => arg.type).ToArray());
                    break;

                // Barriers are dropped because the kernel runs serially on this path, while
                // SYNCHRONIZE still emits a real barrier.
					// ignore (serial kernel execution)
                    break;

                case KeywordTypes.KW_NOP:
					gen.func.nop ();
					break;

                case KeywordTypes.KW_PRINT:
                    EmitFunctionCall("print", args);
                    break;

                default:
                    throw new KernelFunctionGeneratorException ("Unimplemented keyword");
			}
		}
		/// <summary>
		/// When high-level control flow is unsupported, the return is placed behind a branch on
		/// constant true, and a fresh block is opened afterwards. This matters because an LLVM
		/// basic block must end at its terminator, so any code emitted after a return needs a new
		/// block to land in.
		/// </summary>
		private void EmitSafeReturn (KRef[] retVals)
		{
            gen.constInt1(true);
            string skipLabel = gen.blockName();
            if (!SupportsHighlevelControlFlow())
                gen.branchIfFalse(skipLabel);

			EmitReturn (retVals);

			if (!SupportsHighlevelControlFlow())
				gen.beginBlock (skipLabel, false, false);
		}
		/// <summary>
		/// Host functions return without a value. A kernel returns its first value only when a
		/// single return value is supported for outArgs and the function is not auto-inlined;
		/// otherwise it also returns without a value.
		/// </summary>
		private void EmitReturn (KRef[] retVals)
		{
			switch (function_descriptor.functionType) {
				case FunctionTypes.HostFunction:
					gen.ret ();
					break;

				case FunctionTypes.KernelFunction:
					// Kernels return nothing when there are no values, when the values can't be
					// passed back as one return value (the header declared the return type from
					// the same output arguments: none for a kernel, whose outputs are closure
					// fields), or when the function is inlined.
					if (retVals.Length == 0 || (!SupportsSingleReturnValue (outArgs) || (function_descriptor.flags & Quasar.Computations.FunctionFlags.AutoInline) > 0)) {
						gen.ret ();
						break;
					}

					// return the only return value
					var refRetVal = GetRef (retVals [0]);

                    refRetVal.pushTo(gen);
                    gen.retArg ();

					break;
			}
		}
        /// <summary>
        /// Branches and switches both build their labels here, so a target address of 12 becomes
        /// "L12" in both, and their labels match.
        /// </summary>
        private string GetBranchLabel(int address)
        {
            return string.Format("L{0}", address);
        }
		/// <summary>
		/// Emits a jump to the label for branch_address. The address is added to referencedLabels,
		/// and the branch complexity hint is raised. A target below local_address is a backward
		/// jump, as in a loop, and also raises the jump-back hint.
		/// </summary>
		public void EmitBranch (BranchTypes branchType, int branch_address, KRef condition)
		{
            num_statements++;
            string LLVM_label = GetBranchLabel(branch_address);
            switch (branchType)
			{
                case BranchTypes.BRANCH_LOCAL:
                    // On the generic OpenCL target, a plain branch is emitted. Other targets wrap
                    // it behind a conditional on constant true and open a new block, so that code
                    // following the jump starts a block of its own.
                    if (target == LLVMTarget.Generic_OpenCL)
                        gen.branch(LLVM_label);
                    else
                    {
                        gen.constInt1(true);
                        var skipname = gen.blockName();
                        gen.branchIfFalse (skipname);
                        gen.branch(LLVM_label);
                        gen.beginBlock(skipname, false, false);
                    }
					break;

				case BranchTypes.BRANCH_IF_FALSE:
                    // A conditional branch is taken when the integer condition is false, and falls
                    // through otherwise.
                    Contract(condition.type == KTypeId.iscalar, "if: condition should be integer!");

                    var refCondition = GetRef(condition);
                    refCondition.pushTo(gen);
                    gen.branchIfFalse(LLVM_label);

					break;
			}
            referencedLabels.Add(branch_address);
            ComplexityHint(COMPLEXITY_BRANCHES);
            if (branch_address < local_address)
                ComplexityHint(COMPLEXITY_JUMP_BACK);
		}
		/// <summary>
		/// Keeps the largest complexity reported so far; a lower hint never lowers
		/// functionComplexity.
		/// </summary>
		private void ComplexityHint (int complexity)
		{
			functionComplexity = Math.Max (functionComplexity, complexity);
		}
		/// <summary>
		/// The last case is the default: its label opens the switch, and the preceding cases are
		/// added as integer values. cases must hold at least one entry, since Last() throws on an
		/// empty array.
		/// </summary>
		public void EmitSwitch (Case[] cases, KRef condition, int exitLabel)
		{
            Ref refCondition = GetRef(condition);
            refCondition.pushTo(gen);
            
            int numCases = cases.Length - 1;
			ValueRef id = gen.beginSwitch(GetBranchLabel(cases.Last().jump.offset), numCases);
            referencedLabels.Add(cases.Last().jump.offset);

            foreach (var @case in cases.Take(numCases))
            {
                switch (@case.value.type)
                {
                    case SymbolTypes.Scalar:

                        // The boxed case value must be an Int32 itself. A double such as 3.0
                        // throws even though its value is whole.
                        if (Type.GetTypeCode(@case.value.value.GetType()) != TypeCode.Int32)
                            throw new KernelFunctionGeneratorException ("switch: case value ({0}) should be integer!", @case.value.value);

                        // The switch value is pushed before each case constant so that addCase can
                        // pair the constant with the jump target.
                        gen.push(id);
                        gen.constInt(Convert.ToInt32(@case.value.value));
                        gen.addCase(GetBranchLabel(@case.jump.offset));
                        referencedLabels.Add(@case.jump.offset);
                        break;

                    default:
                        throw new KernelFunctionGeneratorException ("switch: only integer cases are supported inside a kernel/device function!");
                }
            }

            // The switch value is stored under exitLabel, which ties this switch to its exit
            // label.
            switchEndMarkers[exitLabel] = id;
			ComplexityHint (COMPLEXITY_BRANCHES);
		}
		/// <summary>
		/// Declares a named LLVM struct and its pointer type for a user class. The struct name
		/// joins the context name and the class name, so context "m" and class "point" give
		/// "m_point" and "m_point*". Field types are converted in the order of fields.Values. The
		/// class is registered in userTypes by its bare name, and the method returns a type-only
		/// reference with no value.
		/// </summary>
		public KRef EmitClassDef (QTypeInfo classDefTypeInfo)
		{
			var functionTypeInfo = classDefTypeInfo.GetTypedObjectInfo ();
			var clsName = String.Format ("{0}_{1}", functionTypeInfo.context_name, functionTypeInfo.name);

			TypeRef st = gen.structType (clsName);

			gen.pointerType (clsName + "*", st);

			// keep a register of the user types
			userTypes [functionTypeInfo.name] = classDefTypeInfo;

			TypeRef[] typeRefs = functionTypeInfo.fields.Values.Select (field => ConvertStructFieldType (TypeConverter (field.type))).ToArray ();
			gen.structSetBody (st, typeRefs);

			var typeRef = new KRef (KTypeId.typed_object) { type_info = classDefTypeInfo };

			return MakeRef(new Ref(typeRef, null));
		}
		/// <summary>
		/// Allocates storage for the class's converted type. The allocation is wrapped as a
		/// variable reference, so it can later be written through.
		/// </summary>
		public KRef EmitClassConstructor (QTypeInfo classDef, KRef[] args)
		{
			KRef typeRef = TypeConverter.Invoke(classDef);
			gen.alloc (ConvertType (typeRef));

			return MakeRef(typeRef, gen.Pop(), isVariable: true);
		}
        /// <summary>
        /// Appends the hidden kernel arguments to the input types, and copies the output types and
        /// flags unchanged. On CPU these are two constant 3-vectors and an Int32. Other targets
        /// receive the position within the nested kernel: an Int for one dimension, or a constant
        /// vector of length nestedKernelDims otherwise, for example a 2-vector for two dimensions.
        /// </summary>
        private FunctionTypeInfo BuildKernelFunctionTypeInfo(FunctionTypeInfo ftiIn, int nestedKernelDims)
        {
            FunctionTypeInfo fti;
            switch (target)
            {
                case LLVMTarget.CPU:
                    fti = new FunctionTypeInfo()
                    {
                        inArgTypes = ftiIn.inArgTypes.Concat(new QTypeInfo[] {
                            // the id of the current thread
                            QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, 3,
                                flags: QTypeInfo.Flags.Const),

                            // shared-memory vector allocation size per thread-block
                            QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, 3,
                                flags: QTypeInfo.Flags.Const),

                            QTypeInfo.Int32,

                        }).ToArray(),

                        outArgTypes = ftiIn.outArgTypes,
                        functionFlags = ftiIn.functionFlags,
                        functionType = FunctionTypes.KernelFunction,
                    };
                    break;

                default:
                    fti = new FunctionTypeInfo()
                    {
                        inArgTypes = ftiIn.inArgTypes.Concat(new QTypeInfo[] {
                            // the position within the nested kernel
                            nestedKernelDims != 1 ?
                                QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, nestedKernelDims,
                                    flags: QTypeInfo.Flags.Const) :
                                QTypeInfo.Int
                        }).ToArray(),

                        outArgTypes = ftiIn.outArgTypes,
                        functionFlags = ftiIn.functionFlags,
                        functionType = FunctionTypes.KernelFunction,
                    };
                    break;
            }
            return fti;
        }

	}
}
