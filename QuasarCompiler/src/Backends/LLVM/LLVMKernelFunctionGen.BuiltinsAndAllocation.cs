/*
 * Implements the kernel generator's built-in functions (complex, float, int, size, ndims, numel,
 * print, printf), generator setup, error recording and matrix allocation. Built-ins receive KRef
 * handles, resolve them through GetRef to Ref objects that hold emitted values, and drive the
 * stack-based gen: they push operands, call an operation, then Pop the result and register it with
 * MakeRef, which assigns a fresh id from counter. InitializeGenerator must run before any
 * emission, since it creates gen and declares the error, allocator and dynmem globals. EmitError
 * expects its file and line values to be on the stack already. EmitMemAllocCall either builds a
 * constant-length vector from constants, takes a slice of shared memory tracked by one offset
 * variable, or allocates heap memory through memAlloc.
 */
using Quasar.Compiler;
using Quasar.TypeSystem;
using System;
using System.Linq;
using static LLVM.Generated.Core;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Compiler.Backends.LLVM
{	
	public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
	{	
		#region Built-in functions
		/// <summary>
		/// With one argument, complex values pass through and real or integer values are cast to
		/// their complex counterpart. With two arguments, real and imaginary parts are combined,
		/// and a scalar paired with a vecX is first broadcast. The result is always a one-element
		/// array.
		/// </summary>
		private KRef[] builtin_complex(KRef[] args)
		{
			KRef [] outargs = new KRef[1];
			
			if (args.Length == 1)
			{
				Ref argvar = GetRef(args[0]);
				
				switch (argvar.data.type)
				{
					case KTypeId.cvecX:
					case KTypeId.cscalar:
						// Already complex, so the same reference is returned and no code is
						// emitted.
						outargs[0] = argvar.data;
						break;
						
					case KTypeId.vecX:
					case KTypeId.ivecX:
					case KTypeId.scalar:
					case KTypeId.iscalar:
						// as_complex gives the complex type with the same shape, so a vecX of
						// length 3 becomes a cvecX of length 3; EmitCast emits the conversion and
						// returns a new reference.
						outargs[0] = this.EmitCast(args[0].ref_id, argvar.data.as_complex());
						break;

					default:
						throw new InvalidOperationException("The `float` function is not allowed in this context!");
				}
			}
			else if (args.Length == 2)
			{
				Ref real = GetRef(args[0]);
				Ref imag = GetRef(args[1]);
				
				// handle special case where we have complex = (scalar, vecX) or complex = (vecX, scalar)
				if (real.data.type == KTypeId.scalar && imag.data.type == KTypeId.vecX)
				{
					// Broadcast: a scalar real part with a length-3 vecX imaginary part becomes a
					// vecX of three copies of the real value, so both parts share one type for the
					// element loop below.
					real = GetRef(EmitMatrixConstructor(Enumerable.Repeat(real.data, imag.data.length).ToArray()));
				}
				else if (real.data.type == KTypeId.vecX && imag.data.type == KTypeId.scalar)
				{
					imag = GetRef(EmitMatrixConstructor(Enumerable.Repeat(imag.data, real.data.length).ToArray()));
				}
				else if (!real.data.SameType(imag.data))
				{
					// Any other pair must match exactly after broadcasting, so for example
					// (scalar, iscalar) is rejected here.
					RaiseTypeMismatchException(real, imag, "complex");
				}
				
				if (real.data.type == KTypeId.scalar)
				{
					// Real is pushed before imag, then complex() combines them into one value,
					// which Pop retrieves and MakeRef registers as cscalar.
					real.pushTo(gen);
					imag.pushTo(gen);
					gen.func.complex();
					outargs[0] = MakeRef(new KRef(KTypeId.cscalar), gen.Pop());
				}
				else if (real.data.type == KTypeId.vecX)
				{
					// Element i of real is pushed, then element i of imag, so the stack holds
					// interleaved pairs; length 2 pushes re0, im0, re1, im1 before make_vecX packs
					// them into complex elements.
					for (int i = 0; i < real.data.length; i++)
					{
						real.pushTo(gen);
						gen.readVecX(i);
						imag.pushTo(gen);
						gen.readVecX(i);
					}
					gen.make_vecX(gen.complex_TYPE, real.data.length, true);
					
					outargs[0] = MakeRef(new KRef(KTypeId.cvecX, real.data.length), gen.Pop());
				}
				else
					throw new InvalidOperationException("complex: arguments should have type scalar/vecX!");
			}
			else
				throw new InvalidOperationException("complex: expecting 1 or 2 arguments!");
			
			return outargs;
		}
		
		/// <summary>
		/// Takes exactly one argument: float scalars and vectors pass through unchanged, integer
		/// ones are cast through as_float keeping their length, and complex or matrix types are
		/// rejected.
		/// </summary>
		private KRef[] builtin_float(KRef[] args)
		{
			if (args.Length != 1)
				throw new InvalidOperationException("float: expecting 1 argument!");
			Ref argvar = GetRef(args[0]);
			
			// define output
			KRef[] outargs = new KRef[1];
			
			switch (argvar.data.type)
			{
				case KTypeId.vecX:
				case KTypeId.scalar:
					outargs[0] = argvar.data;
					break;
					
				case KTypeId.ivecX:
				case KTypeId.iscalar:
					outargs[0] = this.EmitCast(args[0].ref_id, argvar.data.as_float());
					break;
					
				default:
					throw new InvalidOperationException("The `float` function is not allowed in this context!");
			}
			return outargs;
		}
		
		/// <summary>
		/// Mirror of builtin_float: integer types pass through, while scalar and vecX are cast
		/// through as_integer with the same length.
		/// </summary>
		private KRef[] builtin_int(KRef[] args)
		{
			if (args.Length != 1)
				throw new InvalidOperationException("int: expecting 1 argument!");
			Ref argvar = GetRef(args[0]);
			
			// define output
			KRef[] outargs = new KRef[1];
			
			switch (argvar.data.type)
			{
				case KTypeId.ivecX:
				case KTypeId.iscalar:
					outargs[0] = argvar.data;
					break;
					
				case KTypeId.vecX:
				case KTypeId.scalar:
					outargs[0] = this.EmitCast(args[0].ref_id, argvar.data.as_integer());
					break;
				
				default:
					throw new InvalidOperationException("The `float` function is not allowed in this context!");
			}
			return outargs;
		}
		
		
		/// <summary>
		/// With one argument, returns the full size of the object; with two, returns the sizes of
		/// chosen dimensions, whose indices must be known at compile time.
		/// </summary>
		private KRef[] builtin_size(KRef[] args)
		{
			KRef[] outargs = new KRef[1];
			
			if (args.Length == 1)
			{
				// get (1) input reference
				Ref argvar = GetRef(args[0]);

				switch (argvar.data.type)
				{
					case KTypeId.scalar:
					case KTypeId.iscalar:
					case KTypeId.cscalar:
						// Scalars and fixed-length vectors have sizes known at compile time, so
						// they become constants with no runtime reads.
						outargs[0] = EmitConstant(1);
						break;
					case KTypeId.vecX:
					case KTypeId.ivecX:
					case KTypeId.cvecX:
						outargs[0] = EmitConstant( argvar.data.length );
						break;
					case KTypeId.vec:
						// A vec length is only known at runtime: EmitMatrixSizeN pushes the size
						// of the given dimension and EmitIntScalarValue turns the value on the
						// stack into the result.
						EmitMatrixSizeN(argvar, 0);
						outargs[0] = EmitIntScalarValue();
						break;
					case KTypeId.cmat:
					case KTypeId.mat:
						EmitMatrixSizeN(argvar, 0);
						EmitMatrixSizeN(argvar, 1);
						// Both sizes are pushed in dimension order and packed into an ivecX of
						// length 2, so a 3x4 matrix yields [3, 4].
						gen.make_vecX(gen.ivecXtype(2), 2);
						outargs[0] = MakeRef(new KRef(KTypeId.ivecX, 2), gen.Pop() );
						break;
					case KTypeId.ccube:
					case KTypeId.cube:
						EmitMatrixSizeN(argvar, 0);
						EmitMatrixSizeN(argvar, 1);
						EmitMatrixSizeN(argvar, 2);
						gen.make_vecX(gen.ivecXtype(3), 3);
						outargs[0] = MakeRef(new KRef(KTypeId.ivecX, 3), gen.Pop() );
						break;
					case KTypeId.cncube:
					case KTypeId.ncube:
						// The number of dimensions comes from num_dims at compile time, giving one
						// pushed size per dimension.
						for (int i = 0; i < argvar.data.num_dims; i++)
							EmitMatrixSizeN(argvar, i);
						gen.make_vecX(gen.ivecXtype(argvar.data.num_dims), argvar.data.num_dims);
						outargs[0] = MakeRef(new KRef(KTypeId.ivecX, argvar.data.num_dims), gen.Pop() );
						break;
					default:
						throw new NotImplementedException();
				}
				
				return outargs;
			}
			else if (args.Length == 2)
			{
				// get input references
				Ref argvar1 = GetRef(args[0]); // (1) the input object
				Ref argvar2 = GetRef(args[1]); // (2) the dimension indices
				
				// A non-constant second argument is rejected with NotSupportedException, because
				// the dimension index must be resolved while the code is being generated.
				if (argvar2 is ConstantRef)
				{
					object val = ((ConstantRef)argvar2).constValue;
					switch (Type.GetTypeCode(val.GetType()))
					{
						case TypeCode.Int32:
						case TypeCode.Double:
						{
							// Convert.ToInt32 rounds a double to the nearest integer, with ties
							// going to even, so a constant 1.6 selects dimension 2.
							int index = Convert.ToInt32(val);
							switch (argvar1.data.type)
							{
								case KTypeId.scalar:
								case KTypeId.iscalar:
								case KTypeId.cscalar:
									// A scalar reports size 1 at every index.
									outargs[0] = EmitConstant(1);
									break;
								case KTypeId.vecX:
								case KTypeId.ivecX:
								case KTypeId.cvecX:
								case KTypeId.vec:
								case KTypeId.cmat:
								case KTypeId.mat:
								case KTypeId.ccube:
								case KTypeId.cube:
								case KTypeId.cncube:
								case KTypeId.ncube:
									// if in valid range, emit value, elsewise emit 0
									if (index >= 0 && index < argvar1.data.num_dims)
									{
										EmitMatrixSizeN(argvar1, index);
										outargs[0] = EmitIntScalarValue();
									}
									else
										outargs[0] = EmitConstant(0);
									break;
								default:
									throw new NotImplementedException();
							}
							break;
						}
						case TypeCode.Object:
						{
							// A constant index vector produces one size per entry, and entries
							// outside [0, num_dims) give 1 here. For example, indices [0, 5] on a
							// 3x4 matrix give [3, 1].
							if (val is Matrix)
							{
								if (argvar2.data.type != KTypeId.ivecX && argvar2.data.type != KTypeId.iscalar)
								{
									throw new InvalidOperationException("(size) dimensions should be integer!");
								}
								Matrix dimIndices = (Matrix)val;
								for (int i = 0; i < argvar2.data.length; i++)
								{
									// Entries are read as doubles and cast with (int), which
									// truncates toward zero.
									double index = dimIndices[i];
									if (index < 0 || index >= argvar1.data.num_dims) // case when in invalid range
										gen.constInt(1);
									else
										EmitMatrixSizeN(argvar1, (int)index);
								}
								// construct vector
								gen.make_vecX(gen.ivecXtype(argvar2.data.length), argvar2.data.length);
								outargs[0] = MakeRef(new KRef(KTypeId.ivecX, argvar2.data.length), gen.Pop() );
							}
							else
								throw new NotImplementedException();
							break;

						}
						default:
							throw new NotImplementedException();
					}
				}
				else
					throw new NotSupportedException("size function: argument 2 should be constant!");
			}
			else
				throw new NotSupportedException();
			
			return outargs;
		}

		/// <summary>
		/// The result is always a compile-time constant taken from the type: 0 for scalars, 1 for
		/// vectors, 2 for matrices, 3 for cubes, num_dims for ncube, and 1 for any other type.
		/// </summary>
		private KRef [] builtin_ndims(KRef [] args)
		{
			if (args.Length != 1)
				throw new InvalidOperationException("ndims: expecting 1 argument!");
			Ref argvar = GetRef(args[0]);

			// define output
			KRef [] outargs = new KRef[1];

			switch (argvar.data.type)
			{
				case KTypeId.scalar:
				case KTypeId.iscalar:
				case KTypeId.cscalar:
					outargs[0] = EmitConstant(0);
					break;

				case KTypeId.vec:
				case KTypeId.vecX:
				case KTypeId.ivecX:
				case KTypeId.cvecX:
					outargs[0] = EmitConstant(1);
					break;

				case KTypeId.cmat:
				case KTypeId.mat:
					outargs[0] = EmitConstant(2);
					break;

				case KTypeId.ccube:
				case KTypeId.cube:
					outargs[0] = EmitConstant(3);
					break;

				case KTypeId.cncube:
				case KTypeId.ncube:
					outargs[0] = EmitConstant(argvar.data.num_dims);
					break;

				default:
					outargs[0] = EmitConstant(1);
					break;
			}

			return outargs;
		}
		
		
		/// <summary>
		/// Returns the product of all dimension sizes. Scalars and vecX give constants, while other
		/// shapes multiply runtime sizes on the stack.
		/// </summary>
		private KRef[] builtin_numel(KRef[] args)
		{
			if (args.Length != 1)
				throw new InvalidOperationException("numel: expecting 1 argument!");
			Ref argvar = GetRef(args[0]);
			
			KRef[] outargs = new KRef[1];
			
			switch (argvar.data.type)
			{
				// deal with special cases
				case KTypeId.scalar:
				case KTypeId.iscalar:
				case KTypeId.cscalar:
					outargs[0] = EmitConstant(1);
					break;
				case KTypeId.vecX:
				case KTypeId.ivecX:
				case KTypeId.cvecX:
					outargs[0] = EmitConstant(argvar.data.length);
					break;
				case KTypeId.vec:
					EmitMatrixSizeN(argvar, 0);
					outargs[0] = EmitIntScalarValue();
					break;
				case KTypeId.cmat:
				case KTypeId.mat:
					EmitMatrixSizeN(argvar, 0);
					EmitMatrixSizeN(argvar, 1);
					gen.mulInt();
					outargs[0] = EmitIntScalarValue();
					break;
				case KTypeId.ccube:
				case KTypeId.cube:
					EmitMatrixSizeN(argvar, 0);
					EmitMatrixSizeN(argvar, 1);
					EmitMatrixSizeN(argvar, 2);
					// With sizes 2, 3, 4 on the stack, the first mulInt gives 3*4=12 and the
					// second gives 2*12=24.
					gen.mulInt();
					gen.mulInt();
					outargs[0] = EmitIntScalarValue();
					break;
				case KTypeId.cncube:
				case KTypeId.ncube:
					// Multiplying after each push keeps at most two sizes on the stack, whatever
					// num_dims is.
					EmitMatrixSizeN(argvar, 0);
					for (int i = 1; i < argvar.data.num_dims; i++)
					{
						EmitMatrixSizeN(argvar, i);
						gen.mulInt();
					}
					outargs[0] = EmitIntScalarValue();
					break;
			}
			
			return outargs;
		}
		
		private KRef[] builtin_print(KRef[] args)
		{
			// The resolved values of all arguments are passed in order, and the empty result array
			// means the call yields no values.
			gen.print(args.Map(arg => GetRef(arg).value));
			return new KRef[] { };
		}

		private KRef[] builtin_printf(KRef[] args)
		{
			gen.printf(args.Map(arg => GetRef(arg).value));
			return new KRef[] { };
		}
		#endregion
		
		/// <summary>
		/// Maps the LLVM target to the platform enum; targets not listed map to None.
		/// </summary>
		public PlatformTargets PlatformTarget
		{
			get
			{
				switch (target) {
				case LLVMTarget.CPU:
					return PlatformTargets.CPU;
				case LLVMTarget.NVidia_CUDA:
					return PlatformTargets.NVidia_CUDA;
				case LLVMTarget.NVidia_OpenCL:
					return PlatformTargets.CPU;
				case LLVMTarget.Generic_OpenCL:
					return PlatformTargets.OpenCL;
				default:
					return PlatformTargets.None;
				}
			}
		}

		public GenericCSubTargets SubTarget
		{
			get { return subTarget; }
			set
			{
				// The value is stored even before gen exists, so InitializeGenerator can pass it
				// to an OpenCLCodeGenerator created later.
				subTarget = value;
				if (gen != null)
					gen.subTarget = value;
			}
		}

		private void InitializeGenerator()
		{

			// Non-OpenCL targets get an LLVMCodeGenerator, with the single-precision flag taken
			// from ScalarType. The pointer size is devicePtrSize for device targets and intPtrSize
			// for the CPU.
			if (target != LLVMTarget.Generic_OpenCL)
				gen = new LLVMCodeGenerator(program.module_name, target, targetPlatform, compilerSettings.typeEnvironment.ScalarType == ScalarTypes.Single, 
				                            target != LLVMTarget.CPU ? compilerSettings.typeEnvironment.devicePtrSize : compilerSettings.typeEnvironment.intPtrSize);
			else
				gen = new OpenCLCodeGenerator(compilerSettings.typeEnvironment, target, subTarget);

			#region Generate global error variable
			// Error record layout: EmitError writes the file info into field 0, the line info into
			// field 1 and the error code into field 2.
			error_Type = gen.structType("_ERRORARGS", new TypeRef[] {
				gen.pvoid_TYPE,
				gen.int_TYPE,
				gen.int_TYPE
			});
			
			if (target == LLVMTarget.CPU)
			{
			    // Three initial field values are pushed, and constStruct(…, 3) consumes them into
			    // one zeroed struct used as the CPU global's initializer. Other targets declare
			    // the global without a value.
			    gen.constNullPtr(gen.pvoid_TYPE);
			    gen.constInt(0);
			    gen.constInt(0);
			    gen.constStruct(error_Type, 3);
			
			    error_Ptr = gen.declGlobalWithValue(error_Type, "_error", gen.Pop(), AddressSpace.Generic);

			}
			else
				error_Ptr = gen.declGlobal(error_Type, "_error");
			#endregion

			#region Generate global pmalloc structure
			// Allocator state with a base, limit and current pointer plus a flag, zero-initialized
			// on the CPU in the same way as _error.
			pmalloc_Type = gen.structType("PMAA", new TypeRef[] {
			        gen.pvoid_TYPE, // ptrBase
					gen.pvoid_TYPE, // ptrMax
					gen.pvoid_TYPE, // ptrCurrent
			        gen.int_TYPE,   // hasPreallocatedMem
			});

			if (target == LLVMTarget.CPU)
			{
				gen.constNullPtr(gen.pvoid_TYPE);
				gen.constNullPtr(gen.pvoid_TYPE);
				gen.constNullPtr(gen.pvoid_TYPE);
				gen.constInt(0);
				gen.constStruct(pmalloc_Type, 4);
				pmalloc_Ptr = gen.declGlobalWithValue(pmalloc_Type, "pmalloc", gen.Pop(), AddressSpace.Generic);
			}
			else
				pmalloc_Ptr = gen.declGlobal(pmalloc_Type, "pmalloc");


			// dynmem starts as a null pointer on every target, and its handle is not kept here.
			gen.constNullPtr(gen.pvoid_TYPE);
			gen.declGlobalWithValue(gen.pvoid_TYPE, "dynmem", gen.Pop());
			#endregion
		}

		/// <summary>
		/// The caller must push the condition first (when conditional), then the file info, then
		/// the line info, since line is popped first. Only the CPU target records anything;
		/// elsewhere the values are just popped so the stack stays balanced.
		/// </summary>
		private void EmitError(ErrorCodes code, bool conditional)
		{
			ValueRef lineInfo = gen.Pop();
			ValueRef fileInfo = gen.Pop();

			string lb = string.Empty;

			if (target == LLVMTarget.CPU)
			{
				if (conditional)
				{
					// When the condition is true, control jumps to block lb past the three writes,
					// so the error is recorded only when the condition is false; both paths then
					// continue in lb.
					lb = gen.blockName();
					gen.branchIfTrue(lb);
				}

				gen.push(error_Ptr);
				gen.push(fileInfo);
				gen.writeStructFieldIndirect(0);

				gen.push(error_Ptr);
				gen.push(lineInfo);
				gen.writeStructFieldIndirect(1);

				gen.push(error_Ptr);
				gen.constInt((int)code);
				gen.writeStructFieldIndirect(2);
				checkErrors = true;

				if (conditional)
				{
					gen.branch(lb);
					gen.beginBlock(lb);
				}
			}
			else
			{
				// No error record exists off the CPU, so only the condition is discarded, the two
				// info values having already been popped.
				if (conditional)
				    gen.Pop();
			}
		}

		private void EmitError(ErrorCodes code, bool conditional, string errorMsg)
		{
			// The message string and its length fill the file and line slots, so callers of this
			// overload push only the condition, if any.
			gen.constString(errorMsg);
			gen.constInt(errorMsg.Length);
			EmitError(code, conditional);
			checkErrors = true;
		}

		#region Struct reference helper functions

		/// <summary>
		/// Registers the Ref under a new id from counter and writes that id back into its KRef,
		/// which later GetRef(KRef) calls use for lookup.
		/// </summary>
		protected KRef MakeRef(Ref @ref)
		{
			KRefId ref_id = new KRefId(counter++);
			valueRefs[ref_id] = @ref;
			@ref.data.ref_id = ref_id;
			return @ref.data;
		}

		protected KRef MakeRef(KRef type, ValueRef value, bool isVariable = false)
		{
			// isVariable selects a VariableRef instead of a plain Ref; both are registered the
			// same way.
			if (isVariable)
				return MakeRef(new VariableRef(type, value));
			return MakeRef(new Ref(type, value));
		}

        protected Ref GetRef(KRef @ref)
        {
            return valueRefs[@ref.ref_id];
		}

		protected Ref GetRef(KRefId ref_id)
		{
			return valueRefs[ref_id];
		}

		protected Ref GetRef(KRef @ref, KRef type)
		{
			// A nullptr literal gets a new NullRef of the requested type, built on each call and
			// not registered in valueRefs.
			if (IsNullPtr(@ref))
				return new NullRef(type, ConvertType(type), false);
			else
				return GetRef(@ref);
		}

		static bool IsNullPtr(KRef value)
		{
			// A null pointer is recognised as an object-typed value whose typed-object name is
			// "nullptr".
			return value.type == KTypeId.@object && value.type_info.GetTypedObjectInfo().name == "nullptr";
		}

		private void Contract(bool condition, string errorMessage, params object[] args)
		{
			if (!condition)
			{
				// The message is formatted with args and prefixed with the back-end name.
				throw new KernelFunctionGeneratorException("LLVM back-end: " + String.Format(errorMessage, args));
			}
		}

		#endregion

		#region Exceptions

		private static void RaiseTypeMismatchException(Ref arg1, Ref arg2, string name)
		{
			throw new KernelFunctionGeneratorException("{0}: input arguments should have the same type (got `{1}` and `{2}`)!", name, arg1.data.ToString(), arg2.data.ToString());
		}

		private static void OnDynamicKernelMemoryDisabled(string functionName)
		{
			throw new KernelFunctionGeneratorException("Kernel generator - the function `{0}` is only supported for vectors (the compiler setting for dynamic memory is currently disabled)!", functionName);
		}
		#endregion

		#region Memory allocator functions

		/// <summary>
		/// Args are dimension sizes, each cast to iscalar first. A constant-length vector of
		/// scalars can be built directly from constants; otherwise memory comes from shared memory
		/// or from memAlloc, and a matrix of outType is built over it.
		/// </summary>
		private KRef[] EmitMemAllocCall(AllocationTypes type, string functionName, QTypeInfo matrixType, KRef[] args)
		{
			if (args.Length < 1)
				throw new KernelFunctionGeneratorException("Invalid number of arguments for function `{0}`!", functionName);

			// Cast input data to integer type, if that is not the type already
			for (int i = 0; i < args.Length; ++i)
				if (args[i].type != KTypeId.iscalar)
					args[i] = this.EmitCast(args[i].ref_id, args[i].as_integer());

			// Determine output-matrix type - it may be passed as an argument, in which 
			// case no emitting of a output-matrix type definition is required.
			// Handle the ones(...), zeros(...) case.
			if (matrixType.max_dims == 0)
			{
				// Inferring dimensions when none are given: zeros(3, 4) gets 2, zeros(v) with an
				// ivecX of length 3 gets 3, and zeros(5) gets 1.
				if (args.Length > 1)
					matrixType.max_dims = args.Length;
				else if (args[0].type == KTypeId.ivecX || args[0].type == KTypeId.vec)
					matrixType.max_dims = args[0].length;
				else
					matrixType.max_dims = 1;
			}

			// The normalized type supplies both the matrix type outType and the element type
			// compType used for sizes and fills.
			matrixType = matrixType.Normalize();
			var outType = TypeConverter(matrixType);
			var compType = TypeConverter(matrixType.GetElementType());

			KRef matrix_ptr;
			KRef[] outargs;

			// treat special case when we can place data on stack
			bool canUseStackAllocation = type != AllocationTypes.SharedMemory &&
										 type != AllocationTypes.SharedMemoryZeros &&
				                         compType.is_scalar() && ((int)compType.precision & NonNativeIntPrecisionMask) == 0;

			// Direct construction needs non-shared allocation and a scalar element whose precision
			// has no bits in NonNativeIntPrecisionMask.
			if (canUseStackAllocation)
			{
				// condition collects three checks: a single argument, a constant, and a
				// non-negative value. With dynamic memory disabled each failed check throws; with
				// it enabled a failure falls through to runtime allocation.
				bool condition = true;
				condition &= args.Length == 1;
				if (!this.compilerSettings.EnableKernelDynamicMemory && !condition)
					throw new KernelFunctionGeneratorException("Kernel generator - the function `{0}` is only supported for vectors (the compiler setting for dynamic memory is currently disabled)!", functionName);

				Ref argVar = GetRef(args[0]);

				condition &= argVar is ConstantRef;
				if (!this.compilerSettings.EnableKernelDynamicMemory && !condition)
					OnDynamicKernelMemoryDisabled(functionName);

				condition &= argVar is ConstantRef && Convert.ToInt32(((ConstantRef)argVar).constValue) >= 0;
				if (!this.compilerSettings.EnableKernelDynamicMemory && !condition)
					throw new KernelFunctionGeneratorException("Kernel generator - the function `{0}` is only supported for creating vectors of CONSTANT length <= {1}  (the compiler setting for dynamic memory is currently disabled)!", functionName);

				if (condition)
				{
					// For zeros(4), four slots all point at one constant filler and
					// EmitMatrixConstructor builds the vector; the uninitialized kinds are filled
					// with 0 too.
					int length = Convert.ToInt32(((ConstantRef)argVar).constValue);
					outargs = new KRef[length];

					KRef filler;
					switch (type)
					{
						case AllocationTypes.Zeros:
						case AllocationTypes.Unitialized:
							filler = EmitConstant(0.0);
							break;
						case AllocationTypes.Ones:
							filler = EmitConstant(1.0);
							break;
						case AllocationTypes.ComplexZeros:
						case AllocationTypes.ComplexUninitialized:
							filler = EmitConstant(new Complex(0.0));
							break;
						default:
							throw new KernelFunctionGeneratorException("Memory allocator `{0}` not implemented", type.ToString());
					}

					for (int i = 0; i < length; ++i)
						outargs[i] = filler;
					matrix_ptr = EmitMatrixConstructor(outargs);

					return new KRef[] { matrix_ptr };
				}		
			}

			// A single ivecX argument is split into one iscalar per element, so zeros([3, 4])
			// allocates like zeros(3, 4).
			if (args.Length == 1)
			{
				Ref dimInputVector = GetRef(args[0]);
				
				switch (dimInputVector.data.type)
				{
					case KTypeId.ivecX:
						args = new KRef[dimInputVector.data.length];
						for (int i = 0; i < dimInputVector.data.length; ++i)
						{
							dimInputVector.pushTo(gen);
							gen.readVecX(i);
							args[i] = MakeRef(new KRef(KTypeId.iscalar), gen.Pop() );
						}
						break;
					case KTypeId.vecX:
						throw new KernelFunctionGeneratorException("Function `{0}`: argument should be an integer vector!", functionName);
					default:
						// nothing to do here
						break;
				}
			}

			// This is the element type, used both for sizeOf and for the pointer cast.
			var matrixType_LLVM = ConvertType(compType);

			switch (type)
			{
				case AllocationTypes.SharedMemory:
				case AllocationTypes.SharedMemoryZeros:
					{
						// The slice starts at the shared byte base plus the current offset, cast
						// to an element pointer in the shared or default address space.
						SetupSharedMemOffset();

						gen.shared(gen.byte_TYPE);
						gen.push(sharedMemOffset);
						gen.load();
						gen.readVecByRef();
						gen.name("sharedmemptr_w_offset");
						gen.bitCast(gen.pointerType(null, matrixType_LLVM, supportsGenericAddressSpace ? AddressSpace.Default : AddressSpace.CUDA_Shared));

						// Tagged so the zero fill below can push the same pointer again.
						var copy_ptr = gen.tag();

						// emit output matrix
						foreach (KRef arg in args)
							GetRef(arg).pushTo(gen);
						matrix_ptr = MakeMatrix(outType, false, true);

						// increment shared mem pointer
						gen.push(sharedMemOffset);
						// offset += sizeof(element) * product of dims; for 4-byte elements and
						// dims 8x16 this adds 512, so the next shared allocation starts after this
						// one.
						gen.sizeOf(matrixType_LLVM);
						gen.downcastToInt();
						foreach (KRef arg in args)
						{
							GetRef(arg).pushTo(gen);
							gen.mulInt();
						}
						gen.push(sharedMemOffset);
						gen.load();
						gen.addInt();
						gen.store();

						if (type == AllocationTypes.SharedMemoryZeros)
						{
							if (compType.type != KTypeId.scalar)
								throw new KernelFunctionGeneratorException("Function `shared_zeros` not implemented yet for this type!");

							// constm is given the destination pointer, the fill value and the
							// element count from EmitMatrixNumel.
							gen.push(copy_ptr);
							gen.constScalar(0.0);
							EmitMatrixNumel(matrix_ptr);

							gen.func.constm();
						}

						// Records that the kernel uses shared memory.
						useSharedMem = true;
						break;
					}

				default:
					{
						// allocate on the heap
						gen.sizeOf(matrixType_LLVM);
						// Bytes needed are the element size times each dimension, and numelOut
						// keeps this byte count for memZero below.
						gen.downcastToInt();
						foreach (KRef arg in args)
						{
							GetRef(arg).pushTo(gen);
							gen.mulInt();
						}
						var numelOut = gen.tag();

						// get new malloc pointer
						gen.func.memAlloc();
						// memAlloc takes the byte count and yields the new block, which is named
						// and cast to an element pointer.
						gen.name("dynmemptr");
						gen.bitCast(gen.pointerType(null, matrixType_LLVM, AddressSpace.Default));
						var copy_ptr = gen.tag();

						// emit output matrix
						foreach (KRef arg in args)
							GetRef(arg).pushTo(gen);
						matrix_ptr = MakeMatrix(outType, true, false);

						// do zeros

						if (type == AllocationTypes.Zeros || type == AllocationTypes.ComplexZeros)
						{													
							// Scalar elements are filled with 0.0 element by element through
							// constm; other element types, such as complex, are cleared bytewise
							// by memZero over numelOut bytes.
							if (compType.type == KTypeId.scalar)
							{
								gen.push(copy_ptr);
								gen.constScalar(0.0);
								EmitMatrixNumel(matrix_ptr);
								
								gen.func.constm();
							}
							else
							{	
								gen.push(copy_ptr);
								gen.bitCast(gen.pvoid_TYPE);
								gen.push(numelOut);
								
								gen.func.memZero();		
							}
						}
						else if (type == AllocationTypes.Ones)
						{
							// ones is only emitted for scalar elements.
							if (compType.type != KTypeId.scalar)
								throw new KernelFunctionGeneratorException("Function `ones` not implemented yet for this type!");

							gen.push(copy_ptr);
							gen.constScalar(1.0);
							EmitMatrixNumel(matrix_ptr);
							
							gen.func.constm();
						}
						break;
					}	
			}

			return new KRef[] { matrix_ptr };
		}
		
		void SetupSharedMemOffset()
		{
            // The offset variable is created on first use only, so every shared allocation in the
            // kernel advances one running offset.
            if (sharedMemOffset == null)
            {
                gen.constInt(0);
                gen.alloc();
                sharedMemOffset = gen.Pop();
            }
		}

		#endregion
	}
}
