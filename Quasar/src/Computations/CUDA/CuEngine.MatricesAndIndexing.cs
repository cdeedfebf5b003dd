/*
 * Builds matrices, cell matrices and structs from values popped off the evaluation stack,
 * dispatches function calls, finalizes and looks up types, and reads or writes matrix elements and
 * slices for the CUDA-backed engine. Operations consume their operands from `stack` and push any
 * result back onto it. Element access checks integer indices with ProcessIndices before calling
 * GetAt or SetAt. Slice access first turns every index value into a CuMatrix index list through
 * ParseIndices, then calls GetSlice, PutSlice or PutSliceConstant, and releases those index lists
 * afterwards. Values that are not matrices are handed to `rre`; when `rre` accepts the request it
 * leaves its result on the stack, and this code pops that result.
 */
#region Using directives

using System;
using System.Reflection;

using GASS.CUDA;
using GASS.CUDA.Types;

using Quasar.Utils;


using Quasar.Compiler;

using Quasar.TypeSystem;

using Quasar.Computations.Math;

#endregion


namespace Quasar.Computations.CUDA
{   /// <summary>
	/// Computation engine based on CUDA.NET.
	/// </summary>
    unsafe public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
    {
		#region CUDA driver-related members
		/// <summary>
		/// Ensures that the context used by this CUDA engine is current to the calling thread.
		/// </summary>
		public void MakeCurrent()
		{
			// Compares raw context pointers with the cached `currentContext`, so the driver call
			// is skipped when this engine's context was the last one set.
			if (ctx.Pointer != currentContext.Pointer)
			{
				CUDADriver.cuCtxSetCurrent(ctx);
				// Updates the cache only after the driver call, so the next MakeCurrent call takes
				// the cheap path.
				currentContext = ctx;
			}
		}

		/// <summary>
		/// Attaches the context of the CUDA library object of this engine to the calling thread.
		/// </summary>
		public void PushCurrentContext()
		{
			cuda.PushCurrentContext(ctx);
			// Records `ctx` as current after pushing it, so a following MakeCurrent does not set
			// it again.
			currentContext = ctx;
		}

		/// <summary>
		/// Detaches the context of the CUDA library object of this engine from the calling thread.
		/// </summary>
		public void PopCurrentContext()
		{
			// Stores whatever context PopCurrentContext returns as the cached current context,
			// keeping MakeCurrent's pointer comparison in step with the pop.
			currentContext = cuda.PopCurrentContext();
		}
		#endregion

		#region IComputationEngine members
		/// <summary>Constructs a matrix from the items on the evaluation stack.</summary>
		/// <param name="num_rows_cols">The number of rows/cols involved in matrix construction.</param>
		public void ConstructMatrix(int num_rows_cols)
        {
            // Holds the popped items in push order, so the item pushed last ends up at the highest
            // index.
            QValue[] some = new QValue[num_rows_cols];

            QValue newVal;
			// Every matrix or sequence created below uses these same runtime allocation flags.
			AllocationFlags allocFlags = runtimeAPI.GetAllocationFlags();
			// A count of zero skips all popping and produces an empty 1x0 matrix of the engine
			// float type.
			if (num_rows_cols > 0)
            {
                // The top of the stack is the last element, and its type becomes the type that
                // every other item must match.
                some[num_rows_cols - 1] = stack.PopValue();
                QValue.Types type = some[num_rows_cols - 1].type;
				// Pops downward so that some[0] receives the item pushed first. A type mismatch
				// throws, and the items already popped are not pushed back.
				for (int i = num_rows_cols - 2; i >= 0; --i)
				{
					some[i] = stack.PopValue();
					if (some[i].type != type)
						throw new ApplicationException("Matrix construction expects all items to have the same type!");
				}

                switch (type)
                {
                    case QValue.Types.QVT_SCALAR:
                        if (this.FltType == typeof(float))
                        {
                            float[] R = new float[num_rows_cols];

                            // The running min and max serve two purposes: they drive sequence
                            // detection, and they are handed to the CuMatrix constructor as the
                            // value range.
                            float r_min = float.MaxValue, r_max = float.MinValue;
                            for (int i = 0; i < num_rows_cols; ++i)
                            {
                                // Scalar values are unboxed as double first and then narrowed to
                                // float; a direct unboxing cast to float would throw on a boxed
                                // double.
                                R[i] = (float)(double)some[i].value;
                                r_min = System.Math.Min(r_min, R[i]);
                                r_max = System.Math.Max(r_max, R[i]);
                            }
                            // A row becomes a lazy sequence only when its values span exactly
                            // Length-1 from an integer minimum, the first item is the minimum, the
                            // last is the maximum, and IsSequence agrees. Example: [3,4,5] gives
                            // min 3 and max 5 = 3+3-1, so it becomes start 3, step 1, count 3.
                            // [5,4,3] fails because R[0] is not the minimum.
                            if ((r_max == r_min + R.Length - 1) &&
                                Math2.IsInteger(r_min) &&
                                R[0] == r_min && R[R.Length - 1] == r_max &&
                                CoreUtils.IsSequence(R))
                                newVal = new QValue(QValue.Types.QVT_SEQUENCE,
                                    new QSequenceObject(allocFlags, typeof(float), R[0],
                                        R.Length == 1 ? 1 : R[1] - R[0],
                                        num_rows_cols));
                            else
                                newVal = new CuMatrix(allocFlags, typeof(float),
                                    R, r_min, r_max, new int[] { 1, num_rows_cols });
                        }
                        else if (this.FltType == typeof(double))
                        {
                            // Same detection as the float branch, but without narrowing.
                            double[] R = new double[num_rows_cols];

                            double r_min = double.MaxValue, r_max = double.MinValue;
                            for (int i = 0; i < num_rows_cols; ++i)
                            {
                                R[i] = (double)some[i].value;
                                r_min = System.Math.Min(r_min, R[i]);
                                r_max = System.Math.Max(r_max, R[i]);
                            }
                            if ((r_max == r_min + R.Length - 1) &&
                                Math2.IsInteger(r_min) &&
                                R[0] == r_min && R[R.Length - 1] == r_max &&
                                CoreUtils.IsSequence(R))
                                newVal = new QValue(QValue.Types.QVT_SEQUENCE,
                                    new QSequenceObject(allocFlags, typeof(double), R[0],
                                        R.Length == 1 ? 1 : R[1] - R[0],
                                        num_rows_cols));
                            else
                                newVal = new CuMatrix(allocFlags, typeof(double),
                                    R, r_min, r_max, new int[] { 1, num_rows_cols });
                        }
                        else
                        {
							// For any other engine float type, each value is converted with
							// Convert.ChangeType; there is no sequence detection and no range is
							// passed.
							Array t = GenericTypes.NewArray(this.FltType, num_rows_cols);
							for (int i = 0; i < num_rows_cols; ++i)
								t.SetValue(Convert.ChangeType(some[i].value, this.FltType), i);
							newVal = new CuMatrix(allocFlags, this.FltType, t, new int[] { 1, num_rows_cols });
                        }
                        break;
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        if (this.FltType == typeof(float))
                        {
                            // For a float engine, complex scalars are narrowed to FltComplex.
                            FltComplex[] C = new FltComplex[num_rows_cols];

                            for (int i = 0; i < num_rows_cols; ++i)
                                C[i] = (FltComplex)(Complex)some[i].value;

							newVal = new CuComplexMatrix(allocFlags, C, new int[] { 1, num_rows_cols });
                        }
                        else if (this.FltType == typeof(double))
                        {
                            Complex[] C = new Complex[num_rows_cols];

                            for (int i = 0; i < num_rows_cols; ++i)
                                C[i] = (Complex)some[i].value;

							newVal = new CuComplexMatrix(allocFlags, C, new int[] { 1, num_rows_cols });
                        }
                        else throw new NotSupportedException();
                        break;
                    case QValue.Types.QVT_MATRIX:
                        // Matrix items are stacked vertically in push order, so each item
                        // contributes a block of rows.
                        CuMatrix[] qm = new CuMatrix[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; ++i)
                            qm[i] = (CuMatrix)some[i].value;

                        newVal = CuMatrix.VertCat(allocFlags, qm);
                        break;
					case QValue.Types.QVT_COMPLEXMATRIX:
						// Complex matrices follow the same vertical concatenation as real ones.
						CuComplexMatrix[] qcm = new CuComplexMatrix[num_rows_cols];
						for (int i = 0; i < num_rows_cols; ++i)
							qcm[i] = (CuComplexMatrix)some[i].value;

						newVal = CuComplexMatrix.VertCat(allocFlags, qcm);
						break;
					case QValue.Types.QVT_TYPEDOBJECT:
						// The first item's type info supplies both the raw element type and the
						// extractor used for every item.
						CuTypedObject to0 = (CuTypedObject)some[0].value;

						GetRawDelegate getRaw = to0.TypeInfo.typedObjectDef.getRaw;
						Type t_raw = to0.TypeInfo.typedObjectDef.rawType;

						Array nativeObjects = GenericTypes.NewArray(t_raw, num_rows_cols);
						for (int i = 0; i < num_rows_cols; ++i)
						{
							CuTypedObject to = (CuTypedObject)some[i].value;
							// Each item must carry type info equal to the first item's, compared
							// with Equals; on a mismatch this throws, but the popped items stay
							// popped.
							if (!to.TypeInfo.Equals(to0.TypeInfo))
								throw new InvalidOperationException("Matrix construction expects all items to have the same type!");

							// Stores the raw native value taken by getRaw, so the resulting matrix
							// has the raw type as its element type.
							nativeObjects.SetValue(getRaw(((QTypedObject)some[i].value)), i);
						}

						newVal = new CuMatrix(allocFlags, t_raw, nativeObjects, new int[] { 1, num_rows_cols });
						break;
                    case QValue.Types.QVT_UNTYPEDOBJECT:
                        // Untyped objects are kept as QObject elements of a 1xN matrix.
                        QObject[] objects = new QObject[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; ++i)
                            objects[i] = (QObject)some[i].value;

                        newVal = new CuMatrix(allocFlags, typeof(QObject), objects, new int[] { 1, num_rows_cols });
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else
            {
                // Same 1x0 shape that a non-empty row would have, with zero columns.
                newVal = new CuMatrix(allocFlags, this.FltType, new int[] { 1, 0 });
            }

            // The popped items are disposed only after newVal is built, because construction reads
            // from them.
            for (int i = 0; i < num_rows_cols; ++i)
				some[i].Dispose();
			stack.Push(newVal);
        }

        /// <summary>Constructs a cell matrix from the items on the evaluation stack.</summary>
        /// <param name="num_args">The number of args involved in cell matrix construction.</param>
        public void ConstructCellMatrix(int num_args)
        {
            // All arguments are popped in a single call.
            QValue[] args = stack.PopValue(num_args);

            // matArgs stays true only while each argument has the same type as the one before it.
            bool matArgs = true;
            // Tracks the largest numdims among matrix and complex-matrix arguments; other types
            // leave it unchanged.
            int maxReqDims = 0;
            // After the loop this holds maxReqDims as of the last argument examined, which feeds
            // ElemMaxDims.
            int prevMaxReqDims = 0;
            QValue.Types etype = QValue.Types.QVT_VOID;
            // The loop stops at the first type mismatch.
            for (int i = 0; i < args.Length && matArgs; ++i)
            {
                switch (args[i].type)
                {
                    case QValue.Types.QVT_MATRIX:
                        maxReqDims = System.Math.Max(maxReqDims, ((Matrix)args[i].value).numdims);
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        maxReqDims = System.Math.Max(maxReqDims, ((ComplexMatrix)args[i].value).numdims);
                        break;

                }
                // The first argument only sets etype; each later argument is compared with the
                // previous one.
                if (i > 0)
                    matArgs &= args[i].type == etype;
                prevMaxReqDims = maxReqDims;
                etype = args[i].type;
            }

            // A shared type other than void or named parameter yields a typed cell matrix. With
            // zero arguments etype stays QVT_VOID, so the final else pushes a 1x0 QValue matrix.
            if (matArgs && etype != QValue.Types.QVT_VOID && etype != QValue.Types.QVT_NAMED_PARAM)
            {
                // if all args have the same type and all of them are scalar, then this will be a matrix...
                // ... if not, we need a real cell matrix, not a standard matrix

                ElemMaxDims newArgSizes = new ElemMaxDims(prevMaxReqDims);

                Type elemtype;
                // Maps the shared argument type to the element type. Scalars use the engine float
                // type, and both matrices and cell matrices map to CuMatrix.
                switch (etype)
                {
                    case QValue.Types.QVT_SCALAR: elemtype = this.FltType; break;
                    case QValue.Types.QVT_COMPLEXSCALAR: elemtype = this.ComplexFltType; break;
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_CELLMATRIX:
                        elemtype = typeof(CuMatrix); break;
                    case QValue.Types.QVT_COMPLEXMATRIX: elemtype = typeof(CuComplexMatrix); break;
                    case QValue.Types.QVT_LAMBDAEXPRESSION: elemtype = typeof(QLambdaExpression); break;
                    case QValue.Types.QVT_STRING: elemtype = typeof(string); break;
                    default: 
                        // Any other shared type (typed objects, for example) falls back to a
                        // QValue-element matrix, the same as the mixed-type path.
                        stack.Push(new CuMatrix(typeof(QValue), args, new int[] { 1, args.Length }));
                        return;
                }

                // An empty backing array of the element type, filled slot by slot through SetAt
                // below.
                Array newArgs = GenericTypes.NewArray(elemtype, args.Length);
                CuMatrix newCellMatrix = new CuMatrix(elemtype, newArgs, newArgSizes, new int[] { 1, args.Length });
                for (int i = 0; i < args.Length; ++i)
                {
                    // Each argument is stored into its slot and then disposed.
                    newCellMatrix.SetAt(i, args[i]);
                    args[i].Dispose();
                }

                stack.Push(newCellMatrix);
            }
            else if (matArgs && etype == QValue.Types.QVT_NAMED_PARAM)
            {
                /// If all arguments are named parameters (and they pass other components of condition for a struct), 
                /// then we set the result to be equal to a struct value
                QObject newStruct = new QObject();
                // Each named parameter becomes a field of the struct under its name, and each
                // parameter is released once its value has been stored.
                for (int i = 0; i < args.Length; ++i)
                {
                    QNamedParam np = (QNamedParam)(args[i].value);
                    newStruct[np.paramName] = np.value;

                    np.Release();
                }
                // Pushes the struct in place of a matrix.
                stack.Push(newStruct); 
            }
            else
            {
                // otherwise we need to build a matrix where QValue is the native type
                stack.Push(new CuMatrix(typeof(QValue), args, new int[] { 1, args.Length }));
            }
        }

        /// <summary>Invokes a function.</summary>
        /// <param name="function_name">The name of the function to call.</param>
        /// <param name="num_args">The number of arguments passed to the function.</param>
        public void FunctionCall(string function_name, int num_args)
        {
            // The key combines name and argument count, so functions that share a name but differ
            // in arity are looked up separately.
            QFunctionKey key = new QFunctionKey(function_name, num_args);
            // The arguments are popped before the call. `rre` receives the stack so that it can
            // push the result. On failure the arguments are not restored before the exception.
            QValue[] _params = stack.PopValue(num_args);
            if (!this.rre.FunctionCall(key, this.stack, _params))
            {
				throw new InvalidOperationException(string.Format("The function '{0}' with {1} arguments is not defined!",
					function_name, num_args));
            }
        }
		#endregion

		#region Type management
        /// <summary>Determines whether any form of a function signature with a given argument count is defined in the runtime.</summary>
        /// <param name="function_name">The name of the function to lookup.</param>
        /// <param name="num_args">The number of expected parameters.</param>
        /// <returns>True, if a function with the specified name and number of parameters exists. False, otherwise.</returns>
        public bool FunctionExists(string function_name, int num_args)
        {
            QFunctionKey key = new QFunctionKey(function_name, num_args);

            // True when at least one signature matches the name and count.
            return rre.LookupFunction(key).Length > 0;
        }

		/// <summary>Finalizes a given type info object, based on media this computation engine supports.</summary>
		/// <param name="classDef">The type to finalize.</param>
		/// <param name="rawType">The raw object type.</param>
		public void FinalizeType(QTypeInfo classDef, Type rawType)
		{
			// Types that are already finalized skip straight to the caching step.
			if (!classDef.typedObjectDef.IsFinalized)
			{
				// finalize all the fields that are typed and not finalized, so that their types get known
				foreach (TypedFieldInfo fieldInfo in classDef.typedObjectDef.fields.Values)
				{
					// Field types are finalized before the owning type so their layouts are known.
					// A field of the type's own definition is skipped, which stops recursion on
					// self-referencing types. Dependencies are finalized with a null raw type.
					TypedObjectInfo fieldTypeInfo = fieldInfo.type.typedObjectDef;
					if (fieldTypeInfo != null && !object.ReferenceEquals(fieldTypeInfo, classDef.typedObjectDef) && 
						!fieldTypeInfo.IsFinalized)
					{
						FinalizeType(fieldInfo.type, null);
					}
				}

				// Type parameters are finalized in the same way as fields, with the same
				// self-reference guard.
				foreach (QTypeInfo ti in classDef.typeParameters)
				{
					if (ti.typedObjectDef != null && !object.ReferenceEquals(ti.typedObjectDef, classDef.typedObjectDef) && 
                        !ti.typedObjectDef.IsFinalized)
					{
						FinalizeType(ti, null);
					}
				}

				// finalize the actual type
				classDef.typedObjectDef.Finalize(typeof(CuTypedObject), rawType, classDef.typeParameters, this.typeEnvironment);
			}

			// cache it
			if (classDef.typeParameters.IsNullOrEmpty())
			{			
				// Only types without type parameters are cached, keyed by the definition name
				// alone.
				typeCache.Cache(classDef.typedObjectDef.name, classDef);
			}
		}

		/// <summary>Returns a type for a given type name from the global type environment attached to the computation engine.</summary>
		/// <param name="typeName">The name of the type to find in the typeEnv parameter.</param>
		/// <param name="isLocal">Indicates whether the type definition is local to the library (true),
		/// or was found in the global type environment (false).</param>
		/// <returns>The type object for the specified typeName in the global type environment.</returns>
		public QTypeInfo FindType(string typeName, TypeResolverFlags flags, out bool isLocal)
		{
			QTypeInfo qti;

			// Lookup consults only the type cache. A hit is reported as non-local.
			if (typeCache.TryGetValue(typeName, out qti))
			{
				isLocal = false;
				return qti;
			}

			// On a miss this throws when the flags ask for it; otherwise it returns null with
			// isLocal set to true.
			if (flags.HasFlag(TypeResolverFlags.GenerateErrorIfNotExists))
				throw new InvalidOperationException(string.Format("Type does not exist: '{0}'!", typeName));

			isLocal = true;
			return null;
		}
		#endregion

		#region Array access
		/// <summary>
		/// Reads a single element at integer indices from a matrix, or asks `rre` for any other
		/// value.
		/// </summary>
		public QValue ArrayGetAt(QValue x, int[] indices, BoundaryAccessMode boundsMode)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
					{
						CuMatrix m = (CuMatrix)x.value;
						// Unchecked mode skips the bounds test entirely. A true result from
						// ProcessIndices leads to the out-of-range handling.
						if (boundsMode != BoundaryAccessMode.Unchecked)
						{
							if (ProcessIndices(indices, m.dims, boundsMode))
							{
								// An out-of-range read throws in Default mode, and in every mode
								// when the matrix holds ref-countable elements. Otherwise it
								// yields scalar 0.0.
								if (m.IsElemRefCountable || boundsMode == BoundaryAccessMode.Default)
								{
									throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
								}
								else
								{
									return new QValue(0.0);
								}
							}
						}
						// Uses the fixed-arity GetAt overloads for one to three indices and the
						// array overload for more.
						switch (indices.Length)
						{
							case 1: return m.GetAt(indices[0]);
							case 2: return m.GetAt(indices[0], indices[1]);
							case 3: return m.GetAt(indices[0], indices[1], indices[2]);
							default: return m.GetAt(indices);
						}
					}

                case QValue.Types.QVT_COMPLEXMATRIX:
					{
						CuComplexMatrix m = (CuComplexMatrix)x.value;
						if (boundsMode != BoundaryAccessMode.Unchecked)
						{
							if (ProcessIndices(indices, m.dims, boundsMode))
							{
								// For complex matrices only Default mode throws; other modes yield
								// complex zero.
								if (boundsMode == BoundaryAccessMode.Default)
								{
									throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
								}
								else
								{
									return new QValue(new Complex(0.0));
								}
							}
						}
						switch (indices.Length)
						{
							case 1: return new QValue(m[indices[0]]);
							case 2: return new QValue(m[indices[0], indices[1]]);
							case 3: return new QValue(m[indices[0], indices[1], indices[2]]);
							// More than three indices go through the array indexer, whose result
							// is cast explicitly.
							default: return (QValue)m[indices];
						}
					}

                default:
					{
						try
						{
							// For other types, each integer index is wrapped as a scalar QValue
							// and passed to `rre`. On success its result is on the stack and is
							// popped here.
							if (rre.ArrayGetSliceAt(x, CoreUtils.Map(indices, (int ind) => { return new QValue((double)ind); }), boundsMode))
								return stack.Pop();
						}
						finally
						{
							foreach (QValue qv in indices)
								qv.Dispose();
						}

						// Reached only when `rre` declines the access.
						throw new ApplicationException(string.Format("Slice access [] is not supported for objects of type `{0}`",
							x.TypeName)); 
					}
            }
        }


        public void ArraySetAt(QValue x, int[] indices, QValue val, BoundaryAccessMode boundsMode)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
					{
						CuMatrix m = (CuMatrix)x.value;
						// Same bounds logic as ArrayGetAt, except that an out-of-range write in
						// Zero mode is dropped silently instead of growing the matrix.
						if (boundsMode != BoundaryAccessMode.Unchecked)
						{
							if (ProcessIndices(indices, m.dims, boundsMode))
							{
								if (boundsMode == BoundaryAccessMode.Default)
								{
									throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
								}
								else
								{
									// in Zero mode, do not resize the matrix
									return;
								}
							}
						}

						// Only for a real matrix target, a one-element matrix value is replaced by
						// its single element; BeginRead is called before that element is read.
						// Cell-matrix targets keep the matrix value as the element.
						if (x.type == QValue.Types.QVT_MATRIX && val.type == QValue.Types.QVT_MATRIX &&
							((Matrix)val.value).numel == 1)
						{
							((Matrix)val.value).BeginRead();
							val = (QValue)((Matrix)val.value)[0];
						}

						// Uses the fixed-arity SetAt overloads for one to three indices and the
						// array overload for more.
						switch (indices.Length)
						{
							case 1: m.SetAt(indices[0], val); break;
							case 2: m.SetAt(indices[0], indices[1], val); break;
							case 3: m.SetAt(indices[0], indices[1], indices[2], val); break;
							default: m.SetAt(indices, val); break;
						}
						break;
					}

                case QValue.Types.QVT_COMPLEXMATRIX:
					{
						CuComplexMatrix m = (CuComplexMatrix)x.value;
						if (boundsMode != BoundaryAccessMode.Unchecked)
						{
							if (ProcessIndices(indices, m.dims, boundsMode))
							{
								if (boundsMode == BoundaryAccessMode.Default)
								{
									throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
								}
								else
								{
									// in Zero mode, do not resize the matrix
									return;
								}
							}
						}

						// A one-element complex matrix value is replaced by its single element
						// before being converted with ToComplex.
						if (val.type == QValue.Types.QVT_COMPLEXMATRIX && ((ComplexMatrix)val.value).numel == 1)
						{
							((ComplexMatrix)val.value).BeginRead();
							val = (QValue)((ComplexMatrix)val.value)[0];
						}

						switch (indices.Length)
						{
							case 1: m[indices[0]] = val.ToComplex(); break;
							case 2: m[indices[0], indices[1]] = val.ToComplex(); break;
							case 3: m[indices[0], indices[1], indices[2]] = val.ToComplex(); break;
							// Complex element writes accept at most three indices.
							default: throw new InvalidOperationException();
						}

						break;
					}
                default:
					{
						try
						{
							// Other types go to `rre` with scalar-wrapped indices. The value it
							// leaves on the stack is popped and disposed, because assignment
							// produces no result.
							if (rre.ArraySetSliceAt(x, CoreUtils.Map(indices, (int ind) => { return new QValue((double)ind); }), 
								val, boundsMode))
							{
								stack.Pop().Dispose();
								break; 
							}
						}
						finally
						{
							foreach (QValue qv in indices)
								qv.Dispose();
						}

						throw new ApplicationException(string.Format("Slice assignment is not supported for objects of type `{0}`",
							x.TypeName)); 
					}
            }
        }
		#endregion

		#region Array slice access
		/// <summary>
		/// Turns index values into one CuMatrix index list per addressed dimension and
		/// bounds-checks them in Default mode.
		/// </summary>
		private CuMatrix[] ParseIndices(QValue[] qv, int[] dims, BoundaryAccessMode boundsMode)
		{
			// `i` walks the index values, while `d` is the dimension that each index addresses.
			int i = 0, d = 0;

			// standard indexing [i], where i is a matrix
			// treat it as [i_1, i_2] = i_1 + i_2 * dims[0]
			if (qv.Length == 1)
			{
				// This is null when the index is not a Matrix; it is dereferenced only after its
				// type has been confirmed as QVT_MATRIX.
				Matrix idx_matrix = qv[0].value as Matrix;
				// When a single index is applied to a vector shape, it addresses the non-singleton
				// dimension. For dims [1,5] d becomes 1, for [5,1] it becomes 0, and for [1,1] it
				// becomes 2, which falls back to dims[2] or 1.
				if (dims[0] == 1 || dims[1] == 1)
				{
					// we are indexing a vector
					d = dims[0] > 1 ? 0 : (dims[1] > 1 ? 1 : 2);
				}
				else if (qv[0].type == QValue.Types.QVT_MATRIX && idx_matrix.numel > 1L)
				{
					// if we are indexing a matrix, translate the indices
					qv = new QValue[idx_matrix.numel];
					// When a non-vector is indexed by a multi-element matrix, each element becomes
					// its own scalar index. On a 3x4 matrix the index [1,2] becomes row 1, column
					// 2.
					for (int k = 0; k < idx_matrix.numel; ++k)
					{
						qv[k] = (int)idx_matrix[k];
					}
					// The index matrix is released once its values have been copied out.
					idx_matrix.Release();
				}
				else if (qv[0].type == QValue.Types.QVT_SEQUENCE)
				{
					// A sequence with more than one element is expanded in the same way: start 0,
					// step 1, count 2 gives indices 0 and 1. A one-element sequence stays as it
					// is.
					if (((QSequenceObject)qv[0].value).count > 1)
					{
						// if we are indexing a matrix, translate the indices
						QSequenceObject seq = (QSequenceObject)qv[0].value;
						qv = new QValue[seq.count];

						for (int k = 0; k < seq.count; ++k)
						{
							qv[k] = seq.start + k * seq.step;
						}
					}
				}
			}

			CuMatrix[] newIndices = new CuMatrix[qv.Length];
			bool fakeseqPresent = false;
			bool otherPresent = false;
			for (; i < newIndices.Length; ++i, ++d)
			{
				// Dimensions beyond the shape's rank count as size 1.
				int dim = (d < dims.Length) ? dims[d] : 1;
				CuMatrix idx_m;

				// Any index that is not void, scalar, matrix or sequence is evaluated first, and
				// must then resolve to one of those four types.
				if (qv[i].type != QValue.Types.QVT_VOID && qv[i].type != QValue.Types.QVT_SCALAR && 
					qv[i].type != QValue.Types.QVT_MATRIX && qv[i].type != QValue.Types.QVT_SEQUENCE)
					qv[i] = stack.Evaluate(qv[i]);

				switch (qv[i].type)
				{
					// A void index, the full range, becomes the lazy sequence 0 to dim-1.
					case QValue.Types.QVT_VOID:
						idx_m = CuMatrix.FakeSeq(this.FltType, 0, 1, dim);
						fakeseqPresent = true;
						break;
					case QValue.Types.QVT_SCALAR:
						// A scalar index becomes a lazy sequence of length one starting at that
						// value.
						idx_m = CuMatrix.FakeSeq(this.FltType, qv[i].ToInt(), 1, 1);
						fakeseqPresent = true;
						break;
					case QValue.Types.QVT_MATRIX:
						{
							// Matrix indices are used directly as index lists.
							idx_m = (CuMatrix)qv[i].value;
							otherPresent = true;
							break;
						}
					case QValue.Types.QVT_SEQUENCE:
					{
						QSequenceObject seq = (QSequenceObject)qv[i].value;
						// The sequence's start and step are truncated to int for the lazy
						// sequence.
						idx_m = CuMatrix.FakeSeq(this.FltType, (int)seq.start, (int)seq.step, seq.count);
						fakeseqPresent = true;
						break;
					}
					default:
						throw new InvalidOperationException("Index has invalid type!");
				}
				newIndices[i] = idx_m;
			}

			// When lazy sequences are mixed with real index matrices, every list is materialized
			// so that all of them share one form; otherwise they stay lazy.
			if (fakeseqPresent && otherPresent)
			{
				for (i = 0; i < newIndices.Length; ++i)
					newIndices[i].CompleteFakeSeq();
			}

			// Only Default mode checks bounds here. Zero mode relies on the extension mode passed
			// to the slice calls, and Unchecked does no check at all.
			switch (boundsMode)
			{
				case BoundaryAccessMode.Default: CuMatrix.CheckIndexBounds(dims, newIndices); break;
				case BoundaryAccessMode.Zero: break;
				case BoundaryAccessMode.Unchecked: break;
			}

			return newIndices;
		}

		public QValue ArrayGetSliceAt(QValue x, QValue[] qv_indices, BoundaryAccessMode boundsMode)
		{
			if (x.type == QValue.Types.QVT_MATRIX || x.type == QValue.Types.QVT_CELLMATRIX)
			{
				CuMatrix m = (CuMatrix)x.value;
				CuMatrix result;
				// Zero maps to zero extension, while both Default and Unchecked map to the default
				// extension mode.
				Matrix.BoundaryExtensionModes extMode = boundsMode == BoundaryAccessMode.Zero ? 
					Matrix.BoundaryExtensionModes.Zero : Matrix.BoundaryExtensionModes.Default;
				// convert the indices so that all of them are CuMatrix instances
				CuMatrix[] newIndices = ParseIndices(qv_indices, m.dims, boundsMode);

				switch (newIndices.Length)
				{
					case 1:
						// On a row or column vector, a single index list selects elements along
						// the vector.
						if (m.dim1 == 1 || m.dim2 == 1)
						{
							result = m.GetSlice(newIndices[0], extMode);
							newIndices[0].Release();
						}
                        else
                        {
                            // On a non-vector, a single index list with 2 or 3 elements is read as
                            // a [row,col] or [row,col,z] position and returns one element. Any
                            // other size falls through to the general GetSlice.
                            if (newIndices[0].numel == 2)
                            {
                                // special [row, col] case
                                QValue tmp = new QValue(m[(int)newIndices[0][0], (int)newIndices[0][1]]);
                                newIndices[0].Release();
                                return tmp;
                            }
                            else if (newIndices[0].numel == 3)
                            {
                                // special [row, col, z] case
                                QValue tmp = new QValue(m[(int)newIndices[0][0], (int)newIndices[0][1], (int)newIndices[0][2]]);
                                newIndices[0].Release();
                                return tmp;
                            }
                            goto default;
                        }
						break;
					case 2:
						result = m.GetSlice(newIndices[0], newIndices[1], extMode);
						newIndices[0].Release();
						newIndices[1].Release();
						break;
					case 3:
						result = m.GetSlice(newIndices[0], newIndices[1], newIndices[2], extMode);
						newIndices[0].Release();
						newIndices[1].Release();
						newIndices[2].Release();
						break;
					default:
						result = m.GetSlice(newIndices, extMode);
						for (int i = 0; i < newIndices.Length; ++i)
							newIndices[i].Release();
						break;
				}
				// The index lists have been released in every branch before the result is
				// returned.
				return (QValue)result;
			}
			else if (x.type == QValue.Types.QVT_COMPLEXMATRIX)
			{
				CuComplexMatrix m = (CuComplexMatrix)x.value;
				CuComplexMatrix result;
				ComplexMatrix.BoundaryExtensionModes extMode = boundsMode == BoundaryAccessMode.Zero ?
					ComplexMatrix.BoundaryExtensionModes.Zero : ComplexMatrix.BoundaryExtensionModes.Default;
				// convert the indices so that all of them are CuMatrix instances
				CuMatrix[] newIndices = ParseIndices(qv_indices, m.dims, boundsMode);

				switch (newIndices.Length)
				{
					case 1:
						if (m.dim1 == 1 || m.dim2 == 1)
						{
							result = m.GetSlice(newIndices[0], extMode);
							newIndices[0].Release();
						}
                        else
                        {
                            if (newIndices[0].numel == 2)
                            {
                                // special [row, col] case
                                QValue tmp = new QValue(m[(int)newIndices[0][0], (int)newIndices[0][1]]);
                                newIndices[0].Release();
                                return tmp;
                            }
                            else if (newIndices[0].numel == 3)
                            {
                                // special [row, col, z] case
                                QValue tmp = new QValue(m[(int)newIndices[0][0], (int)newIndices[0][1], (int)newIndices[0][2]]);
                                newIndices[0].Release();
                                return tmp;
                            }
                            goto default;
                        }
						break;
					case 2:
						result = m.GetSlice(newIndices[0], newIndices[1], extMode);
						newIndices[0].Release();
						newIndices[1].Release();
						break;
					case 3:
						result = m.GetSlice(newIndices[0], newIndices[1], newIndices[2], extMode);
						newIndices[0].Release();
						newIndices[1].Release();
						newIndices[2].Release();
						break;
					default:
						result = m.GetSlice(newIndices, extMode);
						for (int i = 0; i < newIndices.Length; ++i)
							newIndices[i].Release();
						break;
				}
				// The complex result is wrapped explicitly with the complex-matrix type tag.
				return new QValue(QValue.Types.QVT_COMPLEXMATRIX, result);
			}
			else
			{
				// Other types are delegated to `rre`, and the index values are disposed whether or
				// not it succeeds.
				try
				{
					if (rre.ArrayGetSliceAt(x, qv_indices, boundsMode))
						return stack.Pop();
				}
				finally
				{
					foreach (QValue qv in qv_indices)
						qv.Dispose();
				}

				throw new ApplicationException(string.Format("Slice access [] is not supported for objects of type `{0}`",
					x.TypeName));
			}
		}

		public void ArraySetSliceAt(QValue m, QValue[] qv_indices, QValue val, BoundaryAccessMode boundsMode)
		{
			// Set in both matrix branches and released at the end. The `rre` branch returns or
			// throws before that release.
			CuMatrix[] newIndices;
			if (m.type == QValue.Types.QVT_MATRIX || m.type == QValue.Types.QVT_CELLMATRIX)
			{
				CuMatrix dest = (CuMatrix)m.value;
				newIndices = ParseIndices(qv_indices, dest.dims, boundsMode);
				Matrix.BoundaryExtensionModes extMode = boundsMode == BoundaryAccessMode.Zero ?
					Matrix.BoundaryExtensionModes.Zero : Matrix.BoundaryExtensionModes.Default;

				// The path depends on whether the value is a real scalar, a real matrix or a
				// complex value.
				switch (val.type)
				{
					case QValue.Types.QVT_SCALAR:
						{
							double val_val = (double)val.value;
							switch (newIndices.Length)
							{
								case 1:
									// A 1-D destination is filled along the index list. On 2-D or
									// 3-D destinations, a 2- or 3-element list addresses one
									// element.
									if (dest.numdims == 1)
										dest.PutSliceConstant(newIndices[0], val_val, extMode);
									else if (newIndices[0].numel == 2 && dest.numdims == 2)
										dest[(int)newIndices[0][0], (int)newIndices[0][1]] = val_val;
									else if (newIndices[0].numel == 3 && dest.numdims == 3)
										dest[(int)newIndices[0][0], (int)newIndices[0][1], (int)newIndices[0][2]] = val_val;
									break;
								case 2:
									// Two or more index lists fill the selected sub-block with the
									// constant.
									dest.PutSliceConstant(newIndices[0], newIndices[1], val_val, extMode);
									break;
								case 3:
									dest.PutSliceConstant(newIndices[0], newIndices[1], newIndices[2], val_val, extMode);
									break;
								default:
									dest.PutSliceConstant(newIndices, val_val, extMode);
									break;
							}
							break;
						}
					case QValue.Types.QVT_MATRIX:
					case QValue.Types.QVT_CELLMATRIX:
						{
							CuMatrix matr = (CuMatrix)val.value;
							switch (newIndices.Length)
							{
								case 1:
									// Copies the value matrix into the region selected by the
									// index lists.
									dest.PutSlice(newIndices[0], matr, extMode);
									break;
								case 2:
									dest.PutSlice(newIndices[0], newIndices[1], matr, extMode);
									break;
								case 3:
									dest.PutSlice(newIndices[0], newIndices[1], newIndices[2], matr, extMode);
									break;
								default:
									dest.PutSlice(newIndices, matr, extMode);
									break;
							}
							break;
						}
					case QValue.Types.QVT_COMPLEXSCALAR:
					case QValue.Types.QVT_COMPLEXMATRIX:
						// Complex values are rejected for real destinations, and the message
						// points to real(.) as the conversion.
						throw new NotSupportedException("Cannot assign a complex-valued matrix/value to slices of a real-valued matrix. Use real(.) instead.");
					default:
						throw new NotSupportedException();
				}
			}
			else if (m.type == QValue.Types.QVT_COMPLEXMATRIX)
			{
				CuComplexMatrix dest = (CuComplexMatrix)m.value;
				newIndices = ParseIndices(qv_indices, dest.dims, boundsMode);
				ComplexMatrix.BoundaryExtensionModes extMode = boundsMode == BoundaryAccessMode.Zero ?
					ComplexMatrix.BoundaryExtensionModes.Zero : ComplexMatrix.BoundaryExtensionModes.Default;

				switch (val.type)
				{
					case QValue.Types.QVT_SCALAR:
						// A real scalar is promoted to complex and then handled exactly like a
						// complex scalar.
						val = new QValue(new Complex((double)val.value));
						goto case QValue.Types.QVT_COMPLEXSCALAR;
					case QValue.Types.QVT_COMPLEXSCALAR:
						{
							Complex val_val = (Complex)val.value;
							switch (newIndices.Length)
							{
								case 1:
									if (dest.numdims == 1)
										dest.PutSliceConstant(newIndices[0], val_val, extMode);
									else if (newIndices[0].numel == 2 && dest.numdims == 2)
										dest[(int)newIndices[0][0], (int)newIndices[0][1]] = val_val;
									else if (newIndices[0].numel == 3 && dest.numdims == 3)
										dest[(int)newIndices[0][0], (int)newIndices[0][1], (int)newIndices[0][2]] = val_val;
									break;
								case 2:
									dest.PutSliceConstant(newIndices[0], newIndices[1], val_val, extMode);
									break;
								case 3:
									dest.PutSliceConstant(newIndices[0], newIndices[1], newIndices[2], val_val, extMode);
									break;
								default:
									dest.PutSliceConstant(newIndices, val_val, extMode);
									break;
							}
							break;
						}
					case QValue.Types.QVT_COMPLEXMATRIX:
						CuComplexMatrix matr = (CuComplexMatrix)val.value;
						switch (newIndices.Length)
						{
							case 1:
								// Copies the complex value matrix into the selected region.
								dest.PutSlice(newIndices[0], matr, extMode);
								break;
							case 2:
								dest.PutSlice(newIndices[0], newIndices[1], matr, extMode);
								break;
							case 3:
								dest.PutSlice(newIndices[0], newIndices[1], newIndices[2], matr, extMode);
								break;
							default:
								dest.PutSlice(newIndices, matr, extMode);
								break;
						}
						break;
					case QValue.Types.QVT_MATRIX:
						// Real matrices are rejected for complex destinations, and the message
						// points to complex(.) as the conversion.
						throw new NotSupportedException("Cannot assign a real-valued matrix to slices of a complex-valued matrix. Use complex(.) instead.");
				}
			}
			else
			{
				try
				{
					if (rre.ArraySetSliceAt(m, qv_indices, val, boundsMode))
					{
						// The value left on the stack by `rre` is popped and disposed, because
						// assignment produces no result.
						stack.Pop().Dispose();
						return;
					}
				}
				finally
				{
					foreach (QValue qv in qv_indices)
						qv.Dispose();
				}

				throw new ApplicationException(string.Format("Slice assignment is not supported for objects of type `{0}`",
					m.TypeName));
			}

			foreach (CuMatrix mtr in newIndices)
			{
				// Releases the index lists built by ParseIndices, including any matrix index
				// passed in directly.
				mtr.Release();
			}
		}
		#endregion

		#region Indices extraction
		/// <summary>
		/// Pops the index values in source order. `i_ind` receives the integer value of each scalar
		/// index, and single_index reports whether plain element access is possible.
		/// </summary>
		private void ExtractIndices(int num_indices, out QValue[] indices, out int[] i_ind, out bool single_index, out bool vector_index)
		{
			switch (num_indices)
			{
				case 1:
					indices = new QValue[1];
	                // With one index, the value at the top of the stack is the index itself.
	                indices[0] = stack.Pop();
		            QValue ind = indices[0];
			        i_ind = new int[1];

				    // check whether single indexing was used only
					single_index = ind.type == QValue.Types.QVT_SCALAR;

					vector_index = false;
				    if (single_index)
					    i_ind[0] = ind.ToInt();
				    else if (ind.type != QValue.Types.QVT_VOID && ind.type != QValue.Types.QVT_MATRIX &&
						ind.type != QValue.Types.QVT_SEQUENCE)
						throw new ApplicationException("Invalid array/matrix indexer!");
					else if ((ind.type == QValue.Types.QVT_MATRIX && ((Matrix)ind.value).numdims == 1) ||
						ind.type == QValue.Types.QVT_SEQUENCE)
					    vector_index = true;
					break;


				case 2:
				    indices = new QValue[2];
					// The column index was pushed last, so it is popped first.
					indices[1] = stack.Pop();
                    indices[0] = stack.Pop();

                    QValue row_ind = indices[0];
					QValue col_ind = indices[1];

				    i_ind = new int[2];
				    // Both indices must be scalars for direct element access; vector_index is
				    // never set with two indices.
				    single_index = row_ind.type == QValue.Types.QVT_SCALAR && col_ind.type == QValue.Types.QVT_SCALAR;
				    vector_index = false;
				    
					if (single_index)
				    {
					    i_ind[0] = row_ind.ToInt();
					    i_ind[1] = col_ind.ToInt();
					}
				    else if (!((row_ind.type == QValue.Types.QVT_VOID || row_ind.type == QValue.Types.QVT_MATRIX ||
							row_ind.type == QValue.Types.QVT_SEQUENCE || row_ind.type == QValue.Types.QVT_SCALAR) &&
							(col_ind.type == QValue.Types.QVT_VOID || col_ind.type == QValue.Types.QVT_MATRIX ||
							col_ind.type == QValue.Types.QVT_SEQUENCE || col_ind.type == QValue.Types.QVT_SCALAR)))
						throw new ApplicationException("Invalid array/matrix indexer!");

					break;
				default:
				{
					// Entries of `i_ind` for non-scalar positions stay 0. With zero indices the
					// arrays are empty and single_index stays true.
					i_ind = new int[num_indices];
	                indices = new QValue[num_indices];

			        single_index = true;
			        vector_index = false;
					// Fills from the last position down, so indices[i] lines up with the order in
					// which the indices were written.
					for (int i = num_indices - 1; i >= 0; --i)
					{
						QValue ind1 = indices[i] = stack.Pop();
						switch (ind1.type)
						{
							case QValue.Types.QVT_VOID:
								single_index = false;
								break;

							case QValue.Types.QVT_SCALAR:
								i_ind[i] = ind1.ToInt();
								break;

							case QValue.Types.QVT_MATRIX:
							case QValue.Types.QVT_SEQUENCE:
								// A matrix or sequence index rules out direct element access, but
								// in this general case it does not set vector_index.
								single_index = false;
							        break;

							default:
								// Rejects any other index type.
								throw new ApplicationException("Invalid array/matrix indexer!");
						}
					}
					break;
				}
			}
	    }
		#endregion
	}
}
