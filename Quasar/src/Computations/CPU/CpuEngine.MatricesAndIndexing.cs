/*
 * Builds matrices, cell matrices and named-parameter objects from values popped off the evaluation
 * stack, resolves functions and types through the runtime environment and the type cache, and
 * reads and writes matrix elements and slices. Construction methods pop their operands so that the
 * first source item ends up first, then push a single result. Element access validates integer
 * indices with ProcessIndices before calling the matrix accessors. Slice access first expands each
 * QValue index into per-dimension position arrays with ParseIndices. Values that are neither real
 * nor complex matrices are handed to the runtime environment's slice handlers, which leave their
 * result on the stack.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using Quasar.Compiler;
using Quasar.Computations.Math;

namespace Quasar.Computations.CPU {
	using RealMatrix = Math.Matrix;

	public sealed partial class CpuEngine : IComputationEngine, IDisposable {

		#region IComputationEngine interface implementation

		/// <summary>
		/// Pops num_rows_cols values that must all share one QValue type tag and builds a single
		/// value from them. Scalars become a 1×n row, matrices are concatenated, and typed or
		/// untyped objects are packed into a 1×n object matrix. Zero items produce an empty 1×0
		/// real matrix.
		/// </summary>
		public void ConstructMatrix(int num_rows_cols) {
			var entries = new QValue[num_rows_cols];
			QValue result;
			if (num_rows_cols > 0) {
				// The top of the stack holds the last item, so filling from the end keeps source
				// order. For example, with a, b and c pushed in that order, c is popped into index
				// 2 and a into index 0.
				entries[num_rows_cols - 1] = stack.PopValue();

				// The last item's type tag is the reference every other item must match, so a
				// mismatch throws before any result is allocated.
				QValue.Types common_type = entries[num_rows_cols - 1].type;

				for (int i = num_rows_cols - 2; i >= 0; i--) {
					entries[i] = stack.PopValue();
					if (entries[i].type != common_type)
						throw new ApplicationException("Matrix construction expects all items to have the same type!");
				}

				switch (common_type) {
				case QValue.Types.QVT_SCALAR:
					// Each scalar fills one column of a one-row matrix by linear index, giving
					// 1×num_rows_cols.
					result = new Math.Matrix(FltType, new int[] { 1, num_rows_cols });
					var res = ((RealMatrix)result.value);
					for (int i = 0; i < num_rows_cols; i++)
						res[i] = (double)entries[i].value;
					break;
				case QValue.Types.QVT_COMPLEXSCALAR:
					// The complex element type follows the engine's precision: FltComplex when
					// FltType is float, Complex otherwise. Entries are still read as Math.Complex
					// in both cases.
					if (FltType == typeof(float))
						result = new Math.ComplexMatrix(typeof(Math.FltComplex), new int[] { 1, num_rows_cols });
					else
						result = new Math.ComplexMatrix(typeof(Math.Complex), new int[] { 1, num_rows_cols });
					var cres = (Math.ComplexMatrix)result;
					for (int i = 0; i < num_rows_cols; i++)
						cres[i] = (Math.Complex)entries[i].value;
					break;
				case QValue.Types.QVT_MATRIX: {
						// Matrix items are handed to VertCat in source order rather than being
						// stored as elements.
						var entries_m = new Math.Matrix[num_rows_cols];
						for (int i = 0; i < num_rows_cols; i++)
							entries_m[i] = (Math.Matrix)entries[i].value;
						result = Matrix.VertCat(entries_m);
					}
					break;
				case QValue.Types.QVT_COMPLEXMATRIX: {
						var entries_m = new Math.ComplexMatrix[num_rows_cols];
						for (int i = 0; i < num_rows_cols; i++)
							entries_m[i] = (Math.ComplexMatrix)entries[i].value;
						result = ComplexMatrix.VertCat(entries_m);
					}
					break;
				case QValue.Types.QVT_TYPEDOBJECT: {
						// The first item's type info fixes the raw element type of the backing
						// array. The loop rechecks full TypeInfo equality for every item, because
						// the earlier check compared only the QValue type tag. Two typed objects
						// of different classes therefore pass that first check but throw here.
						var firstTO = ((CpuTypedObject)entries[0].value);
						var getRaw = firstTO.TypeInfo.typedObjectDef.getRaw;
						var data = Math.GenericTypes.NewArray(firstTO.TypeInfo.typedObjectDef.rawType, num_rows_cols);
						for (int i = 0; i < num_rows_cols; i++) {
							var to = ((CpuTypedObject)entries[i].value);
							if (!to.TypeInfo.Equals(firstTO.TypeInfo))
								throw new InvalidOperationException("Matrix construction expects all items to have the same type!");
							data.SetValue(getRaw((QTypedObject)entries[i].value), i);
						}
						result = new QValue(new Math.Matrix(data, 1, num_rows_cols));
					}
					break;
				case QValue.Types.QVT_UNTYPEDOBJECT: {
						// Untyped objects are stored as they are in a QObject array, with no
						// further type check.
						var data = new QObject[num_rows_cols];
						for (int i = 0; i < num_rows_cols; i++)
							data[i] = (QObject)entries[i].value;
						result = new QValue(new Math.Matrix(data, 1, num_rows_cols));
					}
					break;
				default:
					throw new NotSupportedException();
				}
			} else {
				result = new Math.Matrix(FltType, new int[] { 1, 0 });
			}
			// Popped entries are disposed only after their contents have been copied or
			// concatenated into the result. This loop does nothing for the empty case.
			for (int i = 0; i < num_rows_cols; i++)
				entries[i].Dispose();
			stack.Push(result);
		}
		
		/// <summary>
		/// Pops num_args values at once and chooses a representation from their types. Homogeneous
		/// items get typed storage sized by the largest numdims among them. All named parameters
		/// become one QObject. A mixed set, or an empty one, becomes a generic 1×n matrix of
		/// QValues.
		/// </summary>
		public void ConstructCellMatrix(int num_args) {
			var rhs = stack.PopValue(num_args);

			bool all_same = true;
			QValue.Types base_type = QValue.Types.QVT_VOID;
			int cur_dim = 0;
			int new_dim = 0;
			// all_same is part of the loop condition, so scanning stops right after the first
			// mismatch. cur_dim is the running maximum numdims over matrix and complex-matrix
			// items, and new_dim copies it on each pass. For example, a 2-D and a 3-D matrix give
			// new_dim 3 and base_type QVT_MATRIX. With no items, base_type stays QVT_VOID and the
			// generic branch runs.
			for (int i = 0; i < rhs.Length && all_same; i++) {
				switch (rhs[i].type) {
				case QValue.Types.QVT_MATRIX: cur_dim = System.Math.Max(cur_dim, ((RealMatrix)rhs[i].value).numdims); break;
				case QValue.Types.QVT_COMPLEXMATRIX: cur_dim = System.Math.Max(cur_dim, ((ComplexMatrix)rhs[i].value).numdims); break;
				}
				if (i > 0)
					all_same &= rhs[i].type == base_type;
				new_dim = cur_dim;
				base_type = rhs[i].type;
			}

			// Reaching here requires every item to share base_type, which is neither void nor a
			// named parameter. Only the listed tags map to a CLR element type.
			if (all_same && base_type != QValue.Types.QVT_VOID && base_type != QValue.Types.QVT_NAMED_PARAM) {
				// optimized version
				var dimProps = new ElemMaxDims(new_dim);
				Type system_type;
				switch (base_type) {
				case QValue.Types.QVT_SCALAR:
					system_type = FltType;
					break;
				case QValue.Types.QVT_COMPLEXSCALAR:
					system_type = ComplexFltType;
					break;
				case QValue.Types.QVT_MATRIX:
				// Cell matrices use the same RealMatrix element storage as plain matrices.
				case QValue.Types.QVT_CELLMATRIX:
					system_type = typeof(RealMatrix);
					break;
				case QValue.Types.QVT_COMPLEXMATRIX:
					system_type = typeof(ComplexMatrix);
					break;
				case QValue.Types.QVT_LAMBDAEXPRESSION:
					system_type = typeof(QLambdaExpression);
					break;
				case QValue.Types.QVT_STRING:
					system_type = typeof(string);
					break;
				default:
					// Types with no mapped element type, such as typed objects, fall back to the
					// generic QValue matrix.
					stack.Push(new Matrix(rhs, 1, rhs.Length));
					return;
				}
				// A typed array of rhs.Length elements is wrapped as a 1×n matrix carrying
				// dimProps. Each value is then stored through SetAt by linear index.
				var array = Math.GenericTypes.NewArray(system_type, rhs.Length);
				var res = new Matrix(system_type, array, dimProps, 1, rhs.Length);
				for (int i = 0; i < rhs.Length; i++) {
					res.SetAt(i, rhs[i]);
				}
				stack.Push(new QValue(res));
			} else if (all_same && base_type == QValue.Types.QVT_NAMED_PARAM) {
				// Each named parameter becomes a property keyed by paramName. The parameter is
				// released after its value is copied, so the pushed object is the only holder of
				// those values.
				QObject obj = new QObject();
				for (int i = 0; i < rhs.Length; ++i) {
					var p = (QNamedParam)rhs[i].value;
					obj[p.paramName] = p.value;
					p.Release();
				}
				stack.Push(new QValue(obj)); // this tricky code makes it possible to use named params to functions;
			} else {
				stack.Push(new Matrix(rhs, 1, rhs.Length));
			}
		}

		/// <summary>
		/// Tries the exact arity first and queries the variadic key (-1) only when that returns
		/// nothing. If exact-arity matches exist but none is builtin, the variadic entries are
		/// never consulted and null is returned. Otherwise the result is the first candidate
		/// flagged BuiltinFunction.
		/// </summary>
		public BuiltinFunctionDescriptor LookupBuiltinFunction(string function_name, int num_args) {
			var f_key = new QFunctionKey(function_name, num_args);
			var lexprs = rre.LookupFunction(f_key);
			if (lexprs.Length == 0)
				lexprs = rre.LookupFunction(new QFunctionKey(function_name, -1));
			QLambdaExpression lexpr = lexprs.FirstOrDefault(x =>
				0 != (x.functionDescriptor.flags & FunctionFlags.BuiltinFunction));
			if (lexpr == null)
				return null;
			return lexpr.functionDescriptor.builtinFunction;
		}

		public void FunctionCall(string function_name, int num_args) {
			var f_key = new QFunctionKey(function_name, num_args);
			// Arguments are popped before dispatch, and the stack itself is passed to
			// rre.FunctionCall. A false return means no function matched name and arity.
			var arg_values = stack.PopValue(num_args);
			if (!rre.FunctionCall(f_key, stack, arg_values))
				throw new InvalidOperationException(string.Format("The function '{0}' with {1} arguments is not defined!",
					function_name, num_args));
		}

		/// <summary>
		/// Only the exact arity is checked here, unlike LookupBuiltinFunction, which also falls
		/// back to the variadic key.
		/// </summary>
		public bool FunctionExists(string function_name, int num_args) {
			var f_key = new QFunctionKey(function_name, num_args);
			return rre.LookupFunction(f_key).Length > 0;
		}

		/// <summary>
		/// Finalizes a typed-object definition after first finalizing each not-yet-finalized type
		/// it depends on, through field types and type parameters. Those dependencies are finalized
		/// with a null rawType. References back to the definition itself are skipped so the
		/// recursion does not re-enter it. Types without type parameters are cached by name even
		/// when already finalized, so repeated calls re-cache the same entry.
		/// </summary>
		public void FinalizeType(TypeSystem.QTypeInfo classDef, Type rawType) {
			if (!classDef.typedObjectDef.IsFinalized) {
				foreach (var fi in classDef.typedObjectDef.fields.Values) {
					var to = fi.type.typedObjectDef;
					if (to != null && !object.ReferenceEquals(to, classDef.typedObjectDef) && !to.IsFinalized)
						FinalizeType(fi.type, null);
				}
				foreach (var ti in classDef.typeParameters) {
					if (ti.typedObjectDef != null && !object.ReferenceEquals(ti.typedObjectDef, classDef.typedObjectDef) && !ti.typedObjectDef.IsFinalized)
						FinalizeType(ti, null);
				}
				classDef.typedObjectDef.Finalize(typeof(CpuTypedObject), rawType, classDef.typeParameters, typeEnvironment);
			}
			if (classDef.typeParameters.IsNullOrEmpty())
				typeCache.Cache(classDef.typedObjectDef.name, classDef);
		}

		/// <summary>
		/// Consults only the type cache. A hit returns the cached type with isLocal false. A miss
		/// either throws, when GenerateErrorIfNotExists is set, or returns null with isLocal true.
		/// </summary>
		public TypeSystem.QTypeInfo FindType(string typeName, TypeSystem.TypeResolverFlags flags, out bool isLocal) {
			TypeSystem.QTypeInfo result;
			if (typeCache.TryGetValue(typeName, out result)) {
				isLocal = false;
				return result;
			} else if (flags.HasFlag(TypeSystem.TypeResolverFlags.GenerateErrorIfNotExists)) {
				throw new InvalidOperationException(String.Format("Type does not exist: '{0}'!", typeName));
			} else {
				isLocal = true;
				return null;
			}
		}

		

		/// <summary>
		/// Pops num_indices index operands, with the last index on top of the stack, and classifies
		/// them. single_index is true only when every index is a scalar, and only then does i_ind
		/// hold usable values. vector_index is set only for a single index that is a
		/// one-dimensional matrix. With num_indices 0 the default branch yields empty arrays and
		/// single_index true.
		/// </summary>
		void ExtractIndices(int num_indices, out QValue[] indices, out int[] i_ind, out bool single_index, out bool vector_index) {
			switch (num_indices) {
				case 1:
					indices = new QValue[1];
					indices[0] = stack.Pop();
					{
						QValue v0 = indices[0];
						i_ind = new int[1];
						single_index = v0.type == QValue.Types.QVT_SCALAR;
						vector_index = false;
						if (single_index) {
							i_ind[0] = v0.ToInt();
						} else if (v0.type == QValue.Types.QVT_VOID || v0.type == QValue.Types.QVT_MATRIX) {
							// VOID is accepted alongside matrices; in ParseIndices a VOID index
							// selects every position of its dimension.
							if (v0.type == QValue.Types.QVT_MATRIX && ((Math.Matrix)v0.value).numdims == 1)
								vector_index = true;
						} else {
							goto error_ret;
						}
					}
					break;
				case 2:
					indices = new QValue[2];
					indices[1] = stack.Pop();
					indices[0] = stack.Pop();
					{
						QValue v0 = indices[0];
						QValue v1 = indices[1];
						i_ind = new int[2];
						// Mixed pairs such as a scalar with a matrix pass validation, but i_ind is
						// then left at zeros and single_index false.
						single_index = v0.type == QValue.Types.QVT_SCALAR && v1.type == QValue.Types.QVT_SCALAR;
						vector_index = false;
						if (single_index) {
							i_ind[0] = v0.ToInt();
							i_ind[1] = v1.ToInt();
						} else if ((v0.type == QValue.Types.QVT_VOID || v0.type == QValue.Types.QVT_MATRIX ||
							 v0.type == QValue.Types.QVT_SCALAR) &&
							(v1.type == QValue.Types.QVT_VOID || v1.type == QValue.Types.QVT_MATRIX ||
							 v1.type == QValue.Types.QVT_SCALAR)) {
							// ok
						} else {
							goto error_ret;
						}
					}
					break;
				default:
					// For three or more indices, non-scalar entries leave their i_ind slot at 0,
					// and any VOID or matrix index clears single_index.
					i_ind = new int[num_indices];
					indices = new QValue[num_indices];
					single_index = true;
					vector_index = false;
					for (int i = num_indices - 1; i >= 0; i--) {
						QValue v = indices[i] = stack.Pop();
						switch (v.type) {
						case QValue.Types.QVT_VOID: single_index = false; break;
						case QValue.Types.QVT_SCALAR: i_ind[i] = v.ToInt(); break;
						case QValue.Types.QVT_MATRIX: single_index = false; break;
						default: goto error_ret;
						}
					}
					break;
			}
			return;
		error_ret:
			throw new ApplicationException("Invalid array/matrix indexer!");
		}

		/// <summary>
		/// Expands each QValue index into the array of integer positions it selects in one
		/// dimension. VOID selects 0..dim_n-1, a scalar selects one position, and a matrix selects
		/// its elements. Only Default mode range-checks the positions; Unchecked and Zero leave
		/// out-of-range positions for the slice routines to handle.
		/// </summary>
		private static int[][] ParseIndices(QValue[] qv, int[] dims, BoundaryAccessMode boundsMode) {
			int[][] indices;
			int i_qv = 0;
			int i_d = 0;
			if (qv.Length == 1) {
				var mx = qv[0].value as Math.Matrix;
				// A single index on a matrix with a singleton dimension is checked against the
				// non-singleton one. For dims {1,5}, i_d becomes 1 and dim_n is 5. For a 1×1
				// matrix, i_d becomes 2, which maps to size 1 when dims has only two entries.
				if (dims[0] == 1 || dims[1] == 1) {
					i_d = dims[0] > 1 ? 0 : (dims[1] > 1 ? 1 : 2);
				} else if (qv[0].type == QValue.Types.QVT_MATRIX) {
					// On a non-vector, a single index matrix of 2 or 3 elements is reinterpreted
					// as a coordinate tuple. On a 4×4 matrix, index [2 3] becomes two scalar
					// indices, 2 and 3, and the index matrix is released. Other element counts
					// stay a single linear index list.
					if (mx.numel == 2 || mx.numel == 3) {
						qv = new QValue[mx.numel];
						for (int i = 0; i < mx.numel; i++)
							qv[i] = (int)mx[i];
						mx.Release();
					}
				} 
			}
			indices = new int[qv.Length][];
			while (i_qv < indices.Length) {
				int[] index;
				// Dimensions beyond dims.Length count as size 1, so in Default mode any extra
				// trailing index must be 0.
				int dim_n = i_d < dims.Length ? dims [i_d] : 1;
				switch (qv [i_qv].type) {
				case QValue.Types.QVT_VOID:
					index = new int[dim_n];
					for (int j = 0; j < dim_n; j++)
						index [j] = j;
					break;
				case QValue.Types.QVT_SCALAR:
					index = new int[] { qv[i_qv].ToInt() };
					break;
				case QValue.Types.QVT_MATRIX:
					var mx = (RealMatrix)qv [i_qv].value;
					mx.BeginRead ();
					// The matrix's raw storage, read after BeginRead, is converted to an int array
					// of positions.
					index = CoreUtils.Cast<int> (mx.raw);
					break;
				default:
					throw new InvalidOperationException ("Index has invalid type!");
				}
				switch (boundsMode) {
				case BoundaryAccessMode.Default:
					for (int j = 0; j < index.Length; j++) {
						if (index [j] < 0 || index [j] >= dim_n)
							throw new IndexOutOfRangeException (string.Format ("Index {0} out of range (0..{1})!",
								index [j] + 1, dim_n - 1));
					}
					break;
				case BoundaryAccessMode.Unchecked:
				case BoundaryAccessMode.Zero:
					break;
				}
				indices [i_qv] = index;
				i_qv++;
				i_d++;
			}
			return indices;
		}

		/// <summary>
		/// Checks integer indices for element access and reports out-of-range with true instead of
		/// throwing where possible. Zero mode always returns true on the first bad index. Default
		/// mode throws for multi-index access but returns true for a single index. Unchecked
		/// matches no case and so always ends with false.
		/// </summary>
		private static bool ProcessIndices(int[] ind, int[] dims, BoundaryAccessMode boundsMode) {
			int i_ind = 0;
			int i_d = 0;
			if (ind.Length == 1) {
				// Same dimension choice as ParseIndices. For dims {3,1} and index 5, i_d is 0 and
				// dim_n is 3, so 5 is out of range. A single index on a matrix with dims[0] > 1 is
				// checked against dims[0] alone.
				i_d = dims[0] > 1 ? 0 : (dims[1] > 1 ? 1 : 2);
			} 
			while(i_ind < ind.Length) {
				int dim_n = i_d < dims.Length ? dims [i_d] : 1;
				if (ind [i_ind] < 0 || ind [i_ind] >= dim_n) {
					switch (boundsMode) {
					case BoundaryAccessMode.Zero:
						return true;
					case BoundaryAccessMode.Default:
						if (ind.Length > 1)
							throw new IndexOutOfRangeException (string.Format ("Index {0} out of range (0..{1})!",
								i_ind + 1, dim_n - 1));
						return true;
					}
				}
				i_ind++;
				i_d++;
			}
			return false;
		}

		/// <summary>
		/// Reads one element of a real, cell or complex matrix, choosing the accessor overload from
		/// the index count. In Zero mode an out-of-range read yields zero, except for matrices with
		/// ref-countable elements, which throw like Default.
		/// </summary>
		public QValue ArrayGetAt(QValue x, int[] indices, BoundaryAccessMode boundsMode) {
			switch (x.type) {
			case QValue.Types.QVT_MATRIX:
			case QValue.Types.QVT_CELLMATRIX:
				var mx = (RealMatrix)x.value;
				if (boundsMode != BoundaryAccessMode.Unchecked && ProcessIndices(indices, mx.dims, boundsMode)) {
					if (mx.IsElemRefCountable || boundsMode == BoundaryAccessMode.Default) {
						throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
					} else {
						return new QValue(0.0);
					}
				}
				switch (indices.Length) {
				case 1: return mx.GetAt(indices[0]);
				case 2: return mx.GetAt(indices[0], indices[1]);
				case 3: return mx.GetAt(indices[0], indices[1], indices[2]);
				default: return mx.GetAt(indices);
				}
			case QValue.Types.QVT_COMPLEXMATRIX:
				var cmx = (ComplexMatrix)x.value;
				if (boundsMode != BoundaryAccessMode.Unchecked && ProcessIndices(indices, cmx.dims, boundsMode)) {
					// Complex matrices have no ref-countable check, so Zero mode always yields a
					// complex zero here.
					if (boundsMode == BoundaryAccessMode.Default) {
						throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
					} else {
						return new QValue(new Math.Complex(0.0));
					}
				}
				switch (indices.Length) {
				case 1: return new QValue(cmx[indices[0]]);
				case 2: return new QValue(cmx[indices [0], indices [1]]);
				case 3: return new QValue(cmx[indices [0], indices [1], indices [2]]);
				default: return new QValue(cmx [indices]);
				}
			default:
				throw new NotSupportedException ();
			}
		}

		/// <summary>
		/// Writes one element, with the same bounds handling as ArrayGetAt. In Zero mode an
		/// out-of-range write is silently dropped, and Default throws. Complex targets convert the
		/// value with ToComplex.
		/// </summary>
		public void ArraySetAt(QValue x, int[] indices, QValue val, BoundaryAccessMode boundsMode) {
			switch (x.type) {
			case QValue.Types.QVT_MATRIX:
			case QValue.Types.QVT_CELLMATRIX:
				var mx = (RealMatrix)x.value;
				if (boundsMode != BoundaryAccessMode.Unchecked && ProcessIndices(indices, mx.dims, boundsMode)) {
					if (boundsMode == BoundaryAccessMode.Default) {
						throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
					} else {
						return;
					}
				}
				switch (indices.Length) {
				case 1: mx.SetAt(indices[0], val); break;
				case 2: mx.SetAt(indices[0], indices [1], val); break;
				case 3: mx.SetAt(indices[0], indices [1], indices [2], val); break;
				default: mx.SetAt(indices, val); break;
				}
				break;
			case QValue.Types.QVT_COMPLEXMATRIX:
				var cmx = (ComplexMatrix)x.value;
				if (boundsMode != BoundaryAccessMode.Unchecked && ProcessIndices(indices, cmx.dims, boundsMode)) {
					if (boundsMode == BoundaryAccessMode.Default) {
						throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
					} else {
						return;
					}
				}
				switch (indices.Length) {
				case 1: cmx[indices[0]] = val.ToComplex(); break;
				case 2: cmx[indices [0], indices [1]] = val.ToComplex(); break;
				case 3: cmx[indices [0], indices [1], indices [2]] = val.ToComplex(); break;
				default: cmx [indices] = val.ToComplex(); break;
				}
				break;
			default:
				throw new NotSupportedException ();
			}
		}

		/// <summary>
		/// Reads a slice by wrapping each position array as a RealMatrix vector for GetSlice. Only
		/// Zero maps to the Zero extension mode; Default and Unchecked both map to the Default
		/// extension.
		/// </summary>
		public QValue ArrayGetSliceAt(QValue x, QValue[] qv_indices, BoundaryAccessMode boundsMode) {
			if (x.type == QValue.Types.QVT_MATRIX || x.type == QValue.Types.QVT_CELLMATRIX) {
				var mx = (RealMatrix)x.value;
				Math.Matrix result;
				Math.Matrix.BoundaryExtensionModes boundsModeN = boundsMode == BoundaryAccessMode.Zero ?
					Math.Matrix.BoundaryExtensionModes.Zero :
					Math.Matrix.BoundaryExtensionModes.Default;
				var indices = ParseIndices (qv_indices, mx.dims, boundsMode);
				switch (indices.Length) {
				case 1:
					// With one index list, a vector target is sliced directly. On other shapes, a
					// list of exactly 2 or 3 positions is read as one element's coordinates and
					// returned as a scalar. Any other length goes through the general GetSlice
					// path.
					if (mx.dim1 == 1 || mx.dim2 == 1) {
						result = mx.GetSlice (new RealMatrix (indices [0], indices [0].Length), boundsModeN);
					} else if (indices [0].Length == 2) {
						return new QValue (mx [indices [0] [0], indices [0] [1]]);
					} else if (indices [0].Length == 3) {
						return new QValue (mx [indices [0] [0], indices [0] [1], indices [0] [2]]);
					} else {
						goto default;
					}
					break;
				case 2:
					result = mx.GetSlice(new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length),
						boundsModeN);
					break;
				case 3:
					result = mx.GetSlice(new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length), new RealMatrix (indices [2], indices [2].Length),
						boundsModeN);
					break;
				default:
					result = mx.GetSlice(indices.Map (ind => new RealMatrix (ind, ind.Length)),
						boundsModeN);
					break;
				}
				return new QValue(result);
			} else if (x.type == QValue.Types.QVT_COMPLEXMATRIX) {
				var cmx = (ComplexMatrix)x.value;
				Math.ComplexMatrix result;
				Math.ComplexMatrix.BoundaryExtensionModes boundsModeN = boundsMode == BoundaryAccessMode.Zero ?
					Math.ComplexMatrix.BoundaryExtensionModes.Zero :
					Math.ComplexMatrix.BoundaryExtensionModes.Default;
				var indices = ParseIndices (qv_indices, cmx.dims, boundsMode);
				switch (indices.Length) {
				case 1: 
					if (cmx.dim1 == 1 || cmx.dim2 == 1) {
						result = cmx.GetSlice(new RealMatrix(indices[0], indices[0].Length), boundsModeN);
					} else if (indices [0].Length == 2) {
						return new QValue (cmx [indices [0] [0], indices [0] [1]]);
					} else if (indices [0].Length == 3) {
						return new QValue (cmx [indices [0] [0], indices [0] [1], indices [0] [2]]);
					} else {
						goto default;
					}
					break;
				case 2:
					result = cmx.GetSlice(new RealMatrix(indices[0], indices[0].Length),
						new RealMatrix(indices[1], indices[1].Length),
						boundsModeN);
					break;
				case 3:
					result = cmx.GetSlice(new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length),
						new RealMatrix (indices [2], indices [2].Length), boundsModeN);
					break;
				default:
					result = cmx.GetSlice(indices.Map (ind => new RealMatrix (ind, ind.Length)),
						boundsModeN);
					break;
				}
				return new QValue(result);
			} else {
				// Other value types are delegated to the runtime environment, which on success
				// leaves the result on the stack for this method to pop. The finally block
				// disposes the index values on success, on a false return and on an exception
				// alike.
				try {
					if (rre.ArrayGetSliceAt (x, qv_indices, boundsMode))
						return stack.Pop ();
				} finally {
					foreach (var q in qv_indices)
						q.Dispose ();
				}
				throw new ApplicationException (string.Format 
					("Slice access [] is not supported for objects of type `{0}`", x.TypeName));
			}
		}

		/// <summary>
		/// Writes a slice. Scalar values are broadcast through PutSliceConstant, while matrix
		/// values are copied through PutSlice. A real target rejects complex values. A complex
		/// target promotes real scalars but rejects real matrices.
		/// </summary>
		public void ArraySetSliceAt(QValue m, QValue[] qv_indices, QValue val, BoundaryAccessMode boundsMode) {
			if (m.type == QValue.Types.QVT_MATRIX || m.type == QValue.Types.QVT_CELLMATRIX) {
				var mx = (RealMatrix)m.value;
				var indices = ParseIndices(qv_indices, mx.dims, boundsMode);
				Math.Matrix.BoundaryExtensionModes boundsModeN = boundsMode == BoundaryAccessMode.Zero ?
					Math.Matrix.BoundaryExtensionModes.Zero :
					Math.Matrix.BoundaryExtensionModes.Default;
				switch (val.type) {
				case QValue.Types.QVT_SCALAR: {
						double val_d = (double)val.value;
						switch (indices.Length) {
						case 1:
							// On a 2-D matrix, a single index list {1,2} writes element (1,2)
							// rather than the two linear positions 1 and 2.
							if (mx.numdims == 1)
								mx.PutSliceConstant (new RealMatrix (indices [0], indices [0].Length), val_d, boundsModeN);
							else if (indices [0].Length == 2 && mx.numdims == 2)
								mx [indices [0] [0], indices [0] [1]] = val_d;
							else if (indices [0].Length == 3 && mx.numdims == 3)
								mx [indices [0] [0], indices [0] [1], indices [0] [2]] = val_d;
							else
								mx [indices [0]] = val_d;
							break;
						case 2:
							mx.PutSliceConstant (new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length),
								val_d, boundsModeN);
							break;
						case 3:
							mx.PutSliceConstant (new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length),
								new RealMatrix (indices [2], indices [2].Length),
								val_d, boundsModeN);
							break;
						default:
							mx.PutSliceConstant (indices.Map (ind => new RealMatrix (ind, ind.Length)), val_d, boundsModeN);
							break;
						}
						break;
					}
				case QValue.Types.QVT_MATRIX:
				case QValue.Types.QVT_CELLMATRIX: {
						// Both plain and cell matrices are accepted as the source for PutSlice,
						// with the same index-count dispatch as reads.
						var val_m = (RealMatrix)val.value;
						switch (indices.Length) {
						case 1:
							mx.PutSlice (new RealMatrix (indices [0], indices [0].Length), val_m, boundsModeN);
							break;
						case 2:
							mx.PutSlice (new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length),
								val_m, boundsModeN);
							break;
						case 3:
							mx.PutSlice (new RealMatrix (indices [0], indices [0].Length), new RealMatrix (indices [1], indices [1].Length),
								new RealMatrix (indices [2], indices [2].Length),
								val_m, boundsModeN);
							break;
						default:
							mx.PutSlice (indices.Map (ind => new RealMatrix (ind, ind.Length)), val_m, boundsModeN);
							break;
						}
						break;
					}
				case QValue.Types.QVT_COMPLEXSCALAR:
				case QValue.Types.QVT_COMPLEXMATRIX:
					throw new NotSupportedException("Cannot assign a complex-valued matrix/value to slices of a real-valued matrix. Use real(.) instead.");
				default:
					throw new NotSupportedException ();
				}
			} else if (m.type == QValue.Types.QVT_COMPLEXMATRIX) {
				var cmx = (ComplexMatrix)m.value;
				var indices = ParseIndices(qv_indices, cmx.dims, boundsMode);
				var boundsModeN = boundsMode == BoundaryAccessMode.Zero ?
					ComplexMatrix.BoundaryExtensionModes.Zero :
					ComplexMatrix.BoundaryExtensionModes.Default;
				switch (val.type) {
				case QValue.Types.QVT_SCALAR:
					// The real scalar is rewrapped as a Complex built from the double and then
					// handled by the complex-scalar case.
					val = new QValue(new Math.Complex((double)val.value));
					goto case QValue.Types.QVT_COMPLEXSCALAR;
				case QValue.Types.QVT_COMPLEXSCALAR: {
						var val_c = (Math.Complex)val.value;
						switch (indices.Length) {
						case 1:
							// Same dispatch as the real branch: a 2- or 3-element index whose
							// length does not match numdims falls back to a linear write.
							if (cmx.numdims == 1)
								cmx.PutSliceConstant(new RealMatrix(indices[0], indices[0].Length), val_c, boundsModeN);
							else if (indices[0].Length == 2 && cmx.numdims == 2)
								cmx[indices[0][0], indices[0][1]] = val_c;
							else if (indices[0].Length == 3 && cmx.numdims == 3)
								cmx[indices[0][0], indices[0][1], indices[0][2]] = val_c;
							else
								cmx[indices[0]] = val_c;
							break;
						case 2:
							cmx.PutSliceConstant(new RealMatrix(indices[0], indices[0].Length),
								new RealMatrix(indices[1], indices[1].Length),
								val_c, boundsModeN);
							break;
						case 3:
							cmx.PutSliceConstant(new RealMatrix(indices[0], indices[0].Length),
								new RealMatrix(indices[1], indices[1].Length),
								new RealMatrix(indices[2], indices[2].Length),
								val_c, boundsModeN);
							break;
						default:
							cmx.PutSliceConstant(indices.Map(ind => new RealMatrix(ind, ind.Length)), val_c,
								boundsModeN);
							break;
						}
						break;
					}
				case QValue.Types.QVT_COMPLEXMATRIX: {
						var val_cm = (ComplexMatrix)val.value;
						switch (indices.Length) {
						case 1:
							cmx.PutSlice(new RealMatrix(indices[0], indices[0].Length), val_cm, boundsModeN);
							break;
						case 2:
							cmx.PutSlice(new RealMatrix(indices[0], indices[0].Length),
								new RealMatrix(indices[1], indices[1].Length),
								val_cm, boundsModeN);
							break;
						case 3:
							cmx.PutSlice(new RealMatrix(indices[0], indices[0].Length),
								new RealMatrix(indices[1], indices[1].Length),
								new RealMatrix(indices[2], indices[2].Length),
								val_cm, boundsModeN);
							break;
						default:
							cmx.PutSlice(indices.Map(ind => new RealMatrix(ind, ind.Length)), val_cm,
								boundsModeN);
							break;
						}
						break;
					}
				// Real-matrix sources are rejected explicitly; cell matrices and other types reach
				// the generic NotSupportedException.
				case QValue.Types.QVT_MATRIX:
					throw new NotSupportedException("Cannot assign a real-valued matrix to slices of a complex-valued matrix. Use complex(.) instead.");
				default:
					throw new NotSupportedException();
				}
			} else {
				try {
					// On success the runtime environment leaves a value on the stack, which is
					// popped and disposed so the stack stays balanced. Index values are disposed
					// in every outcome.
					if (rre.ArraySetSliceAt (m, qv_indices, val, boundsMode)) {
						stack.Pop ().Dispose();
						return;
					}
				} finally {
					foreach (var q in qv_indices)
						q.Dispose ();
				}
				throw new ApplicationException (string.Format
					("Slice assignment is not supported for objects of type `{0}`", m.TypeName));
			}
		}

		#endregion
	}
}
