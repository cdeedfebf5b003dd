/*
 * Stack-driven helpers for an interpreter: object field reads and writes, read-modify-write
 * operators on variables, array elements and fields, method and value calls, short-circuit logic,
 * constructors for scalars, matrices, cells and objects, generic type and function instantiation,
 * struct-to-matrix conversion through pinned memory, string indexing and spread packs. Most
 * methods pop their operands from the evaluation stack `es`, do the work through the computation
 * engine `ce`, and push one result back. `PushPack` adds to the shared counter `numVariadicArgs`,
 * and each call-like operation reads it and resets it through `ReadVariadicArgs` before popping
 * its arguments. Type and generic-function caches persist between calls until `Reset` clears them.
 */
namespace Quasar.Interpreter
{
	using System;
	using System.Collections.Generic;
    using System.Runtime.InteropServices;

	using Quasar.Computations;
	using Quasar.Compiler;
	using Quasar.TypeSystem;
	using Computations.Math;
	using GenericFunctionInstantiationMap = System.Collections.Generic.Dictionary<TypeSystem.GenericFunctionInstantiation, Computations.QLambdaExpression>;

	/// <summary>
	/// Keeps operand order and reference counts balanced for the interpreter's composite
	/// operations; nested helpers pop and dispose what their callers push.
	/// </summary>
	public class InterpreterAux
	{
		/// <summary>
		/// Evaluation stack that every stack-based helper here reads operands from and writes
		/// results to.
		/// </summary>
		public IEvaluationStack es;
		public IComputationEngine ce;

		/// <summary>
		/// Maps a .NET type to the untyped-object type info built for it by `TypeFor`, so each type
		/// is wrapped once until `Reset`.
		/// </summary>
		private Dictionary<Type, QTypeInfo> typeInfoCache = new Dictionary<Type, QTypeInfo>();
		/// <summary>
		/// Taken from `ce` and refreshed in `Reset`; null when no engine was given.
		/// </summary>
		private TypeCache typeCache;
		/// <summary>
		/// Keyed by lambda plus type arguments, so repeated instantiations return the same
		/// `QLambdaExpression`.
		/// </summary>
		private GenericFunctionInstantiationMap genericFunctionInstCache = new GenericFunctionInstantiationMap();
		/// <summary>
		/// Extra argument count contributed by expanded packs; added to by `PushPack` and consumed
		/// by `ReadVariadicArgs`.
		/// </summary>
		private int numVariadicArgs = 0;
		/// <summary>
		/// Indexed by the integer value of a compound operator and yields the binary operator that
		/// `AtomicOp`'s default case applies.
		/// </summary>
		private OperatorTypes[] atomicOpMap;

		public InterpreterAux(IComputationEngine ce, IEvaluationStack es)
		{
			// Sized to the operator count so any operator value indexes it; only the slots set
			// below hold a mapping.
			atomicOpMap = new OperatorTypes[(int)OperatorTypes.OP_COUNT];
			atomicOpMap[28] = OperatorTypes.OP_ADD;
			atomicOpMap[29] = OperatorTypes.OP_SUB;
			atomicOpMap[30] = OperatorTypes.OP_MULTIPLY;
			atomicOpMap[31] = OperatorTypes.OP_DIVIDE;
			atomicOpMap[32] = OperatorTypes.OP_RDIVIDE;
			atomicOpMap[33] = OperatorTypes.OP_POW;
			atomicOpMap[34] = OperatorTypes.OP_PW_MULTIPLY;
			atomicOpMap[35] = OperatorTypes.OP_PW_DIVIDE;
			atomicOpMap[36] = OperatorTypes.OP_PW_POW;
			atomicOpMap[40] = OperatorTypes.OP_MIN;
			atomicOpMap[41] = OperatorTypes.OP_MAX;

			this.es = es;
			this.ce = ce;
			// Null-guarded because the engine may be absent, in which case generic type
			// instantiation has no cache to use.
			typeCache = ce != null ? ce.TypeCache : null;
		}


		public void Reset()
		{
			typeInfoCache.Clear();
			genericFunctionInstCache.Clear();
			// Re-reads the cache from the engine before clearing it, so a cache the engine has
			// replaced is the one cleared.
			typeCache = ce != null ? ce.TypeCache : null;

			if (typeCache != null) {
				typeCache.Clear();
			}
		}


		/// <summary>
		/// Replaces a reference-counted field value: the new value is retained (when `incRef` is
		/// set) before the old one is released, so assigning an object to itself never drops it to
		/// zero in between.
		/// </summary>
		public void SetRef<T>(ref T a, T b, bool incRef) where T : class
		{
			var ca = a as IRefCountable;
			var cb = b as IRefCountable;

			if (cb != null && incRef) {
				cb.Addref();
			}

			if (ca != null) {
				ca.Release();
			}

			a = b;
		}


		/// <summary>
		/// Same retain-then-dispose order as the generic overload, applied to a `QValue` slot.
		/// </summary>
		public void SetRef(ref QValue a, QValue b, bool incRef)
		{
			if (incRef) {
				b.Retain();
			}

			a.Dispose();

			a = b;
		}



		/// <summary>
		/// Expects the stack as [object, index values..., rhs] with rhs on top; `num_args` counts
		/// the indices and is widened by any expanded pack. Leaves one result on the stack, which
		/// callers such as `GenericCtor` and `MemberAtomicOp` pop and dispose.
		/// </summary>
		public void StructFieldAssign(string fieldName, int num_args)
		{
			// Consumes the pending pack count here, so nested helpers called afterwards see zero.
			num_args = num_args + ReadVariadicArgs();

			var rhs = es.Pop();
			var idx = es.PopValue(num_args);
			var lhs = es.Pop();

			switch (lhs.type) {
				case QValue.Types.QVT_UNTYPEDOBJECT:
					// With no indices the field itself is replaced and rhs is the expression's
					// value; with indices, e.g. `o.f(2) = v`, the field's current value, the index
					// and v are pushed and `ArraySetAt` performs the element store.
					if (idx.Length == 0) {
						((QObject)lhs.value)[fieldName] = rhs;
						es.Push(rhs);
					} else {
						es.PushRef(((QObject)lhs.value)[fieldName]);
						es.Push(idx);
						es.Push(rhs);

						ce.ArraySetAt(QValue.Empty, num_args, BoundaryAccessMode.Default);
					}
					break;
				case QValue.Types.QVT_TYPEDOBJECT:
					if (idx.Length == 0) {
						((QTypedObject)lhs.value).SetValue(ce, fieldName, rhs);
						es.Push(rhs);
					} else {
						es.Push(((QTypedObject)lhs.value).GetValue(ce, fieldName));
						es.Push(idx);
						es.Push(rhs);

						ce.ArraySetAt(QValue.Empty, num_args, BoundaryAccessMode.Default);
					}
					break;
				default:
					throw new InvalidOperationException("StructFieldAssign: object expected! Got " + lhs.type.ToString("F"));
			}

			// The object popped from the stack is released only after a successful assignment; the
			// default case throws before reaching this.
			lhs.Dispose();
		}


		/// <summary>
		/// Expects [object, index values...]; pushes the field, then, if indices follow, replaces
		/// it with the indexed element, e.g. `o.f(2,3)` indexes field f with two indices.
		/// </summary>
		public void StructFieldGet(string fieldName, int num_args)
		{
			num_args = num_args + ReadVariadicArgs();

			var idx = es.PopValue(num_args);
			var lhs = es.Pop();

			switch (lhs.type) {
				case QValue.Types.QVT_UNTYPEDOBJECT:
					es.PushRef(((QObject)lhs.value)[fieldName]);
					break;
				case QValue.Types.QVT_TYPEDOBJECT:
					es.Push(((QTypedObject)lhs.value).GetValue(ce, fieldName));
					break;
				default:
					throw new InvalidOperationException("StructFieldGet: object expected! Got " + lhs.type.ToString("F"));
			}

			if (idx.Length > 0) {
				es.Push(idx);
				ce.ArrayGetAt(QValue.Empty, num_args, BoundaryAccessMode.Default);
			}

			lhs.Dispose();
		}


		/// <summary>
		/// Reverses the two top stack values: [x, y] becomes [y, x].
		/// </summary>
		public void Swap2()
		{
			var vals = es.PopValue(2);

			es.Push(vals[1]);
			es.Push(vals[0]);
		}



		/// <summary>
		/// For exchange operators the stack holds [dest, comparand (compare-exchange only), new
		/// value], and two values are pushed back: the old value below and the value to store on
		/// top. For other operators the stack holds [current, operand] and one result is left.
		/// </summary>
		public void AtomicOp(OperatorTypes op)
		{
			switch (op) {
				case OperatorTypes.OP_COMPAREEXCHANGE:
				case OperatorTypes.OP_EXCHANGE: {
						bool doExchange = true;

						QValue newVal = es.PopValue();
						QValue comp = (op == OperatorTypes.OP_COMPAREEXCHANGE) ? es.PopValue() : QValue.Empty;
						QValue dest = es.PopValue();

						// Worked example: dest 5, comparand 5, new 7 pushes 5 then 7, so 7 is
						// stored and 5 returned; with comparand 4 it pushes 5 then 5, storing the
						// unchanged value.
						if (op == OperatorTypes.OP_COMPAREEXCHANGE) {
							es.PushRef(dest);
							es.PushRef(comp);
							es.Process(OperatorTypes.OP_EQUAL);
							doExchange = es.PopValue().ToBoolean();
						}

						if (doExchange) {
							es.PushRef(dest);
							es.PushRef(newVal);
						} else {
							es.PushRef(dest);
							es.PushRef(dest);
						}

						newVal.Dispose();
						comp.Dispose();
						dest.Dispose();
					}
					break;

				case OperatorTypes.OP_XOR_ASSIGN:
				case OperatorTypes.OP_OR_ASSIGN:
				case OperatorTypes.OP_AND_ASSIGN:
					// Logical compound assignments are routed to the library functions named
					// "and", "or" and "xor" with the two stacked operands.
					es.FunctionCall((op == OperatorTypes.OP_AND_ASSIGN ? "and" : (op == OperatorTypes.OP_OR_ASSIGN ? "or" : "xor")), 2);
					break;
				default:
					// Turns a compound operator into its binary operator, e.g. with current 2 and
					// operand 3 an add-assign leaves 5.
					es.Process(atomicOpMap[(int)op]);
					break;
			}
		}


		/// <summary>
		/// Read-modify-write on `dst` at the indices on the stack: reads the element, runs
		/// `AtomicOp`, and writes the result back. Exchange forms leave the old element as the
		/// expression value; the default form leaves `ArraySetAt`'s result.
		/// </summary>
		public void ArrayAtomicOp(QValue dst, int numArgs, OperatorTypes opType)
		{
			numArgs = numArgs + ReadVariadicArgs();

			switch (opType) {
				case OperatorTypes.OP_COMPAREEXCHANGE: {
						// Popped in reverse push order: `a` is the new value, `b` the comparand,
						// `c` the indices, matching the [dest, comparand, new] layout `AtomicOp`
						// expects.
						QValue a = es.Pop();
						QValue b = es.Pop();
						QValue[] c = es.PopValue(numArgs);

						// The indices are pushed once for the read and again for the write, the
						// first time through `PushRef`.
						es.PushRef(c);
						ce.ArrayGetAt(dst, numArgs, BoundaryAccessMode.Default);
						es.Push(b);
						es.Push(a);
						AtomicOp(opType);

						// `AtomicOp` left the value to store on top and the old element below it.
						a = es.Pop();
						b = es.Pop();

						es.Push(c);
						es.Push(a);
						ce.ArraySetAt(dst, numArgs, BoundaryAccessMode.Default);
						// The store's own result is discarded so the old element pushed next is
						// the expression value.
						es.Pop().Dispose();

						es.Push(b);
					}
					break;
				case OperatorTypes.OP_EXCHANGE: {
						QValue a = es.Pop();
						QValue[] b = es.PopValue(numArgs);

						es.PushRef(b);
						ce.ArrayGetAt(dst, numArgs, BoundaryAccessMode.Default);
						es.Push(a);
						AtomicOp(opType);

						a = es.Pop();
						QValue c = es.Pop();

						es.Push(b);
						es.Push(a);
						ce.ArraySetAt(dst, numArgs, BoundaryAccessMode.Default);
						es.Pop().Dispose();

						es.Push(c);
					}
					break;
				default: {
						QValue a = es.Pop();
						QValue[] b = es.PopValue(numArgs);

						es.PushRef(b);
						ce.ArrayGetAt(dst, numArgs, BoundaryAccessMode.Default);
						es.Push(a);
						AtomicOp(opType);

						// No pop-and-dispose after the store: the store's result remains as the
						// value of the compound assignment.
						a = es.Pop();
						es.Push(b);
						es.Push(a);
						ce.ArraySetAt(dst, numArgs, BoundaryAccessMode.Default);
					}
					break;
			}
		}


		/// <summary>
		/// Field counterpart of `ArrayAtomicOp`, using `StructFieldGet` and `StructFieldAssign` for
		/// the read and write so that indexed fields such as `o.f(i) += 1` work.
		/// </summary>
		public void MemberAtomicOp(QValue dst, string fieldName, int num_args, OperatorTypes opType)
		{
			num_args = num_args + ReadVariadicArgs();

			switch (opType) {
				case OperatorTypes.OP_COMPAREEXCHANGE: {
						QValue a = es.Pop();
						QValue b = es.Pop();
						QValue[] c = es.PopValue(num_args);

						// `dst` goes on through `PushRef` for every read and write, since
						// `StructFieldGet` and `StructFieldAssign` each dispose the object they
						// pop.
						es.PushRef(dst);
						es.Push(c);
						// The pack count was already consumed above, so this nested call adds
						// nothing to `num_args`.
						StructFieldGet(fieldName, num_args);
						es.Push(b);
						es.Push(a);
						AtomicOp(opType);

						a = es.Pop();
						b = es.Pop();

						es.PushRef(dst);
						es.Push(c);
						es.Push(a);
						StructFieldAssign(fieldName, num_args);
						es.Pop().Dispose();

						es.Push(b);
					}
					break;
				case OperatorTypes.OP_EXCHANGE: {
						QValue a = es.Pop();
						QValue[] b = es.PopValue(num_args);

						es.PushRef(dst);
						es.Push(b);
						StructFieldGet(fieldName, num_args);
						es.Push(a);
						AtomicOp(opType);

						a = es.Pop();
						QValue c = es.Pop();

						es.PushRef(dst);
						es.Push(b);
						es.Push(a);
						StructFieldAssign(fieldName, num_args);
						es.Pop().Dispose();

						es.Push(c);
					}
					break;
				default: {
						QValue a = es.Pop();
						QValue[] b = es.PopValue(num_args);

						es.PushRef(dst);
						es.Push(b);
						StructFieldGet(fieldName, num_args);
						es.Push(a);
						AtomicOp(opType);

						a = es.Pop();

						es.PushRef(dst);
						es.Push(b);
						es.Push(a);
						StructFieldAssign(fieldName, num_args);
					}
					break;
			}
		}


		/// <summary>
		/// Expects [object, args...]; the object is prepended as first argument, so a two-argument
		/// method is looked up with arity 3.
		/// </summary>
		public void StructMethodCall(string methodName, int num_args)
		{
			num_args = num_args + ReadVariadicArgs();
			var args = es.PopValue(num_args);
			QValue lhs = es.Pop();
			var allargs = CoreUtils.Prepend(args, lhs);

			// A member function handled by the runtime reduction engine ends the call here, before
			// the dispatch and disposal below.
			if (ce.RuntimeReductionEngine.MemberFunctionCall(new QFunctionKey(methodName, num_args + 1), es, allargs)) {
				return;
			}

			// The `finally` block releases the receiver and arguments even when the method throws
			// or the receiver is not an object.
			try {
				switch (lhs.type) {
					case QValue.Types.QVT_UNTYPEDOBJECT:
						es.Push(((QObject)lhs.value).CallMethod(ce, methodName, args));
						break;
					case QValue.Types.QVT_TYPEDOBJECT:
						es.Push(((QTypedObject)lhs.value).CallMethod(ce, methodName, args));
						break;
					default:
						throw new InvalidOperationException("Object expected!");
				}
			} finally {
				lhs.Dispose();

				foreach (var arg in args) {
					arg.Dispose();
				}
			}
		}


		/// <summary>
		/// Expects [callee, args...]; a lambda is invoked, a type info is used as a constructor
		/// through `GenericCtor`, which pushes the constructed value.
		/// </summary>
		public void CallValue(int num_args)
		{
			num_args = num_args + ReadVariadicArgs();
			var args = es.PopValue(num_args);
			QValue fn = es.Pop();

			try {
				switch (fn.type) {
					case QValue.Types.QVT_LAMBDAEXPRESSION:
						((QLambdaExpression)fn).Invoke(args);
						break;
					case QValue.Types.QVT_TYPEINFO:
						GenericCtor((QTypeInfo)fn.value, args);
						break;
					default:
						throw new NotSupportedException("Invalid call - function expected!");
				}
			} finally {
				fn.Dispose();

				foreach (var arg in args) {
					arg.Dispose();
				}
			}
		}


		/// <summary>
		/// Expects [left, right], where right is a callable for the right operand evaluated through
		/// `CallValue(0)` only when needed. For a scalar left side: AND with true or OR with false
		/// evaluates right and yields its value; otherwise the truth value of left is pushed and
		/// right is dropped unevaluated.
		/// </summary>
		public void ProcessShortCircuitingOp(OperatorTypes op)
		{
			QValue b = es.PopValue();
			QValue a = es.PopValue();

			if (a.type == QValue.Types.QVT_SCALAR) {
				bool aa = a.ToBoolean();

				if ((op == OperatorTypes.OP_LOG_AND && aa) || ((op == OperatorTypes.OP_LOG_OR) && !aa)) {
					es.Push(b);
					this.CallValue(0);
				} else {
					es.Push(aa);
					b.Dispose();
				}
			} else {
				// Non-scalar left operands get no short-circuit: right is always evaluated and the
				// operator applied to both values.
				es.Push(a);
				es.Push(b);
				this.CallValue(0);
				es.Process(op);
			}
		}



		/// <summary>
		/// Differs from `GetRawNoRelease` only in wrapping `obj` in a `QValue` and disposing that
		/// wrapper before the raw read.
		/// </summary>
		public T GetRaw<T>(TypedObjectInfo objInfo, QTypedObject obj) where T : struct
		{
			var qvobj = new QValue(obj);
			qvobj.Dispose();
			return (T)objInfo.getRaw(obj);
		}


		public T GetRawNoRelease<T>(TypedObjectInfo objInfo, QTypedObject obj) where T : struct
		{
			return (T)objInfo.getRaw(obj);
		}


		/// <summary>
		/// Reinterprets the matrix's element buffer as struct T, read from the first element.
		/// Integer T first has the data cast to `int`, so a struct of three ints reads the first
		/// three elements. The buffer must cover T's size. Returns default(T) when the conversion
		/// yields null.
		/// </summary>
		public T MatrixToVecX<T>(QValue qv) where T : struct
		{
			Array tmp;
			Matrix v = (Matrix)qv;

			if (v == null) {
				return default(T);
			}

			v.BeginRead();

			if (BuiltinTypes.isIntegerType.Contains(typeof(T))) {
				tmp = GenericTypes.Cast(v.raw, typeof(int));
			} else {
				tmp = v.raw;
			}

			// The array is pinned only while `PtrToStructure` copies out of it, then released.
			var gch = GCHandle.Alloc(tmp, GCHandleType.Pinned);
			var x = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
			gch.Free();

			return x;

		}


		/// <summary>
		/// Builds a 1 x length row vector from the struct's fields.
		/// </summary>
		public Matrix VecXToMatrix<T>(T val, int length)
		{
			return VecXToMatrix(val, new[] { 1, length });
		}


		/// <summary>
		/// Allocates a CPU matrix of the native scalar type and copies numel elements from the
		/// pinned struct, as floats or doubles per the environment's scalar type; e.g. dims [1,4]
		/// in single precision copies 4 floats, 16 bytes.
		/// </summary>
		public Matrix VecXToMatrix<T>(T val, int[] dims)
		{
			Matrix m = ce.MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, ce.TypeEnvironment.NativeScalarType, dims);

			m.BeginWrite();

			var gch = GCHandle.Alloc(val, GCHandleType.Pinned);

			if (ce.TypeEnvironment.ScalarType == ScalarTypes.Single) {
				Marshal.Copy(gch.AddrOfPinnedObject(), (float[])m.raw, 0, Math2.LongToInt(m.numel));
			} else {
				Marshal.Copy(gch.AddrOfPinnedObject(), (double[])m.raw, 0, Math2.LongToInt(m.numel));
			}

			gch.Free();

			return m;
		}


		/// <summary>
		/// Complex counterpart of `MatrixToVecX`: the raw complex buffer is read as T without any
		/// cast.
		/// </summary>
		public T ComplexMatrixToVecX<T>(QValue qv) where T : struct
		{
			ComplexMatrix v = (ComplexMatrix)qv;

			if (v == null) {
				return default(T);
			}

			v.BeginRead();

			T res = new T();

			var gch = GCHandle.Alloc(v.raw, GCHandleType.Pinned);
			res = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
			gch.Free();

			return res;
		}


		public Matrix IVecXToMatrix<T>(T val, int length)
		{
			return IVecXToMatrix(val, new[] { 1, length });
		}


		/// <summary>
		/// Reads Prod(dims) ints from the struct, e.g. [1,3] reads 12 bytes, then casts them to the
		/// native scalar type for the new matrix.
		/// </summary>
		public Matrix IVecXToMatrix<T>(T val, int[] dims)
		{
			int numel = CoreUtils.Prod(dims);
			var m = new int[numel];

			var gch = GCHandle.Alloc(val, GCHandleType.Pinned);
			Marshal.Copy(gch.AddrOfPinnedObject(), m, 0, m.Length);

			gch.Free();

			return ce.MatrixFactory.New(AllocationFlags.None, GenericTypes.Cast(m, ce.TypeEnvironment.NativeScalarType), dims);
		}


		public T IVecXToMatrix<T>(QValue qv, int length) where T : struct
		{
			return IVecXToMatrix<T>(qv, new[] { 1, length });
		}


		/// <summary>
		/// Inverse of the struct overload: elements are cast to an `int` array and T is read from
		/// its start; a null conversion yields default(T).
		/// </summary>
		public T IVecXToMatrix<T>(QValue qv, int[] dims) where T : struct
		{
			Matrix v = (Matrix)qv;

			if (v == null) {
				return default(T);
			}

			v.BeginRead();

			T res = new T();

			var gch = GCHandle.Alloc(GenericTypes.Cast(v.raw, typeof(int[])), GCHandleType.Pinned);
			res = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
			gch.Free();

			return res;
		}




		public ComplexMatrix CVecXToMatrix<T>(T val, int length)
		{
			return CVecXToMatrix(val, new[] { 1, length });
		}


		/// <summary>
		/// Copies the element byte size times numel bytes from the struct into the matrix buffer;
		/// with 8-byte elements a 1x2 matrix copies 16 bytes. Both buffers stay pinned during the
		/// copy.
		/// </summary>
		public ComplexMatrix CVecXToMatrix<T>(T val, int[] dims)
		{
			ComplexMatrix m = ce.MatrixFactory.CAlloc(AllocationFlags.ForceCPUTarget, ce.TypeEnvironment.NativeComplexType, dims);

			m.BeginWrite();

			var gch = GCHandle.Alloc(val, GCHandleType.Pinned);
			var gch2 = GCHandle.Alloc(m.raw, GCHandleType.Pinned);

			Unsafe.UnsafeCopyMemory(gch2.AddrOfPinnedObject(), gch.AddrOfPinnedObject(), Marshal.SizeOf(m.elemType) * m.numel);

			gch2.Free();
			gch.Free();

			return m;
		}


		/// <summary>
		/// Pops `numDims` dimension values and lets `CoreLibrary.alloc` turn them into dimensions
		/// for a zero-filled matrix of the element type; the dimension values are released whether
		/// or not allocation succeeds.
		/// </summary>
		public QValue MatrixCtor(int numDims, QValue.Types matrixType, QTypeInfo elemType, ElemMaxDims elemMaxDims)
		{
			QValue[] val = this.es.PopValue(numDims);
			try {
				return CoreLibrary.alloc(val, matrixType, (engine, idims) => engine.MatrixFactory.Zeros(AllocationFlags.ApplyUserAttributes, elemType.GetRawType(ce.TypeEnvironment, false), elemMaxDims, idims));
			} finally {
				foreach (var tmpVal in val) {
					tmpVal.Dispose();
				}
			}
		}

		/// <summary>
		/// Same pattern as `MatrixCtor`, filled with the default complex value.
		/// </summary>
		public QValue ComplexMatrixCtor(int numDims, QValue.Types matrixType, Type elemType)
		{
			QValue[] val = this.es.PopValue(numDims);
			try {
				return CoreLibrary.alloc(val, matrixType, (engine, idims) => engine.MatrixFactory.ConstantComplexMatrix(AllocationFlags.ApplyUserAttributes, elemType, default(Complex), idims));
			} finally {
				foreach (var tmpVal in val) {
					tmpVal.Dispose();
				}
			}
		}

		/// <summary>
		/// Runs a type used as a function, pushing the constructed value: scalar conversions,
		/// matrix, cell and complex matrix allocation, or object construction from named
		/// parameters.
		/// </summary>
		public void GenericCtor(QTypeInfo typeInfo, QValue[] vals)
		{
			switch (typeInfo.typeSpec) {
				case QValue.Types.QVT_SCALAR:
					// An integer type converts its argument: a real matrix element by element to a
					// matrix of that element type (uint8(m)), a scalar through cast. Other values
					// are passed on; the caller releases the arguments, so they are retained.
					if (vals.Length == 1 && (typeInfo.flags & QTypeInfo.Flags.Integer_PrecisionMask) != 0 && vals[0].type == QValue.Types.QVT_MATRIX) {
						var m = (Matrix)vals[0].value;
						m.BeginRead();
						es.Push(new Matrix(GenericTypes.Cast(m.raw, typeInfo.GetRawType(ce.TypeEnvironment, false)), m.dims));
					} else if (vals.Length == 1 && (typeInfo.flags & QTypeInfo.Flags.Integer_PrecisionMask) != 0 && vals[0].type == QValue.Types.QVT_SCALAR) {
						es.Push(CoreLibrary.cast(vals[0], new QValue(QValue.Types.QVT_TYPEINFO, typeInfo)));
					} else {
						if (vals.Length == 1) vals[0].Retain();
						es.Push(vals.Length == 1 ? vals[0] : (QValue)0);
					}
					break;
				case QValue.Types.QVT_COMPLEXSCALAR:
					// One argument is passed through; none gives complex zero.
					es.Push(vals.Length == 1 ? vals[0] : new Complex(0));
					break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    GenericMatrixCtor(typeInfo, vals);
                    break;
				case QValue.Types.QVT_COMPLEXMATRIX:
					ComplexMatrixCtor(typeInfo, vals);
					break;
				case QValue.Types.QVT_TYPEDOBJECT:
				case QValue.Types.QVT_UNTYPEDOBJECT:
					TypedObjectInfo tInfo = typeInfo.GetTypedObjectInfo();

					if (tInfo == null) {
						throw new DirectInterpreter.RuntimeError("Attempt to use type '{0}' as a function!", typeInfo.ToString());
					}

					// With arguments, e.g. a call passing `x := 1, y := 2`, a fresh instance is
					// created and each named parameter assigned in order; without arguments every
					// field gets its default.
					if (vals.Length > 0) {
						// The type must be finalized before instances are created from it.
						if (!tInfo.IsFinalized) {
							ce.FinalizeType(typeInfo, null);
						}

						QValue r;
						TypedObjectInfo rInfo;

						if (tInfo.IsUntyped) {
							r = tInfo.CreateInstance<QObject>(ce, true);
							rInfo = ((QObject)r).TypeInfo.GetTypedObjectInfo();
						} else {
							r = tInfo.CreateInstance<QTypedObject>(ce, true, typeInfo);
							rInfo = ((QTypedObject)r).TypeInfo.GetTypedObjectInfo();
						}

						foreach (var v in vals) {
							if (v.type != QValue.Types.QVT_NAMED_PARAM) {
								throw new DirectInterpreter.RuntimeError("Constructor expects named parameter list!");
							}

							var np = (QNamedParam)v.value;

							// Typed objects reject parameter names that are not declared fields;
							// untyped objects accept any name as a new field.
							if (!tInfo.IsUntyped) {
								TypedFieldInfo field;

								if (!rInfo.fields.TryGetValue(np.paramName, out field)) {
									throw new DirectInterpreter.RuntimeError("Error in object constructor: '{0}' is not a member of '{1}'!", np.paramName, rInfo.name);
								}
							}

							// Both values go on with `PushRef` because `StructFieldAssign`
							// disposes the object it pops; its result is discarded.
							this.es.PushRef(r);
							this.es.PushRef(np.value);
							this.StructFieldAssign(np.paramName, 0);
							this.es.Pop().Dispose();
						}

						es.Push(r);
					} else {
						DefaultCtor(tInfo);
					}
					break;
				default:
					throw new DirectInterpreter.RuntimeError("Attempt to use type '{0}' as a function!", typeInfo.ToString());
			}
		}

        /// <summary>
        /// Chooses the element type and element dimension limit, picks the size from the arguments
        /// or the type, allocates zeros, and for cell matrices fills non-object cells with default
        /// values.
        /// </summary>
        private void GenericMatrixCtor(QTypeInfo typeInfo, QValue[] vals)
        {
            Type elemType;
            ElemMaxDims elemMaxDims;

		    // Without type parameters, plain matrices and cells use the scalar element type and
		    // object types their own raw type.
		    if (typeInfo.typeParameters.Length == 0) {
				if (typeInfo.typeSpec == QValue.Types.QVT_SCALAR) {
					throw new InvalidOperationException();
				}

				if (typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX) {
					elemType = QTypeInfo.Scalar.GetRawType(ce.TypeEnvironment, false);
				} else if (typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX) {
					QValue v;

					if (vals.Length == 1) {
						v = CoreLibrary.czeros(vals[0]);
					} else if (vals.Length == 2 && typeInfo.max_dims == 2) {
						v = CoreLibrary.czeros(vals[0], vals[1]);
					} else if (vals.Length == 3 && typeInfo.max_dims == 3) {
						v = CoreLibrary.czeros(vals[0], vals[1], vals[2]);
					} else {
						throw new Exception(string.Format("The constructor for '{0}' expects {1} arguments!", typeInfo.ToString(), typeInfo.max_dims));
					}

					es.Push(v);
					return;
				} else if (typeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT) {
					elemType = typeInfo.GetRawType(ce.TypeEnvironment, false);
				} else if (typeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT) {
					elemType = typeInfo.GetRawType(ce.TypeEnvironment, false);
				} else {
					throw new NotSupportedException();
				}

				elemMaxDims = ElemMaxDims.None;
			} else {
				QTypeInfo elemInfo = typeInfo.typeParameters[0];
				TypedObjectInfo tInfo;

				// Object element types must be finalized first; the element type is `QObject` for
				// untyped objects, the container type for pointers, the raw type otherwise.
				if (elemInfo != null && elemInfo.typedObjectDef != null) {
					bool isPointer = elemInfo.IsPointer;
					tInfo = elemInfo.GetTypedObjectInfo();

					if (!tInfo.IsFinalized) {
						ce.FinalizeType(elemInfo, null);
					}

					elemType = tInfo.IsUntyped ? typeof(QObject) : isPointer ? tInfo.containerType : tInfo.rawType;
					elemMaxDims = ElemMaxDims.None;
				} else {
					elemType = typeInfo.typeParameters[0].GetRawType(ce.TypeEnvironment, false);
					elemMaxDims = new ElemMaxDims(typeInfo.typeParameters[0].max_dims);
				}
			}

            int numVals = vals.Length;
		    QValue result;

		    // With no arguments the size comes from the type: a fixed length L gives 1 x L, else a
		    // fixed matrix size, else an error.
		    if (numVals == 0) {
				if (typeInfo.typeLength != null) {
					result = CoreLibrary.alloc(vals, typeInfo.typeSpec, (engine, idims) => engine.MatrixFactory.Zeros(AllocationFlags.ApplyUserAttributes, elemType, elemMaxDims, new[] { 1, typeInfo.typeLength.Value }));
				} else if (typeInfo.fixedMatrixSize != null) {
					result = CoreLibrary.alloc(vals, typeInfo.typeSpec, (engine, idims) => engine.MatrixFactory.Zeros(AllocationFlags.ApplyUserAttributes, elemType, elemMaxDims, typeInfo.fixedMatrixSize));
				} else {
					throw new Exception(string.Format("The constructor for '{0}' expects {1} arguments!", typeInfo.ToString(), typeInfo.max_dims));
				}
            } else if (typeInfo.typeLength == null && (vals.Length == 1 || vals.Length == typeInfo.max_dims)) {
                result = CoreLibrary.alloc(vals, typeInfo.typeSpec, (engine, idims) => engine.MatrixFactory.Zeros(AllocationFlags.ApplyUserAttributes, elemType, elemMaxDims, idims));
			} else if (typeInfo.typeLength != null) {
				// A fixed-length type accepts only its own length: for length 3, an argument of 3
				// passes and 4 throws.
				if (vals.Length != 1 || vals[0].type != QValue.Types.QVT_SCALAR || vals[0].ToInt32() != typeInfo.typeLength.Value) {
					throw new Exception(string.Format("The constructor for '{0}' expects one single parameter with value {1}", typeInfo.ToString(), typeInfo.typeLength.Value));
				}

				result = CoreLibrary.alloc(vals, typeInfo.typeSpec, (engine, idims) => engine.MatrixFactory.Zeros(AllocationFlags.ApplyUserAttributes, elemType, elemMaxDims, idims));
            } else {
				throw new Exception(string.Format("The constructor for '{0}' expects {1} arguments!", typeInfo.ToString(), typeInfo.typeLength != null ? 0 : typeInfo.max_dims));
            }

		    if (result.type == QValue.Types.QVT_CELLMATRIX) {
                Matrix mat = (Matrix)result;

                // Fixed cell types default each position by its own element type; other cell types
                // use one element type for every cell. Object-typed cells are left as allocated.
                if (typeInfo is FixedCellTypeInfo) {
					FixedCellTypeInfo fixInfo = (FixedCellTypeInfo)typeInfo;

					for (int j = 0; j < mat.numel; ++j) {
						QTypeInfo cellElemInfo = fixInfo.GetElementTypeAtPosition(new int[] { j });

						if (cellElemInfo.typeSpec != QValue.Types.QVT_TYPEDOBJECT && cellElemInfo.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT) {
							DefaultCtor(cellElemInfo);
							QValue val = es.Pop();
							mat.SetAt(j, val);
							// The popped default is released once it has been stored in the cell.
							CoreLibrary.Release(val);
						}
					}
				} else {
					QTypeInfo cellElemInfo = typeInfo.GetElementType();

					if (cellElemInfo.typeSpec != QValue.Types.QVT_TYPEDOBJECT && cellElemInfo.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT) {
						for (int j = 0; j < mat.numel; ++j) {
							DefaultCtor(cellElemInfo);
							QValue val = es.Pop();
							mat.SetAt(j, val);
							CoreLibrary.Release(val);
						}
					}
				}
            }

            es.Push(result);
			return;
        }

        /// <summary>
        /// Accepts one argument or `max_dims` arguments and allocates a complex matrix of the
        /// engine's complex float type, filled with the default complex value.
        /// </summary>
        public void ComplexMatrixCtor(QTypeInfo typeInfo, QValue[] vals)
		{
			Type elemType = ce.ComplexFltType;
			Complex val = new Complex();

			QValue val2;

			if (vals.Length == typeInfo.max_dims || vals.Length == 1) {
				val2 = CoreLibrary.alloc(vals, typeInfo.typeSpec, (engine, idims) => engine.MatrixFactory.ConstantComplexMatrix(AllocationFlags.ApplyUserAttributes, elemType, val, idims));
			} else {
				throw new Exception(string.Format("The constructor for '{0}' expects {1} arguments!", typeInfo.ToString(), typeInfo.max_dims));
			}

			es.Push(val2);
		}


		/// <summary>
		/// Each type argument must convert to a type info; a value whose payload is null becomes
		/// `Unspecified` instead. Errors report the parameter position counting from 1.
		/// </summary>
		public QValue InstantiateGenericType(QTypeInfo genericType, params QValue[] type_params)
		{
			var tps = new QTypeInfo[type_params.Length];

			for (int i = 0; i < type_params.Length; ++i) {
			    if (type_params[i].value == null) {
			        tps[i] = QTypeInfo.Unspecified;
                    continue;
			    }

				tps[i] = TypeInfoFromValue(type_params[i]);

				if (tps[i] == null) {
					throw new InvalidOperationException(string.Format("Type '{0}': generic type parameter expected for parameter {1}!", genericType.ToString(), i + 1));
				}
			}

			var type_inst = typeCache.GetInstantiatedType(genericType, true, tps);

			return new QValue(QValue.Types.QVT_TYPEINFO, type_inst);
		}


		private static QTypeInfo TypeInfoFromValue(QValue qv)
		{
			return (QTypeInfo)qv;
		}


		/// <summary>
		/// The first call for a lambda and type-argument list builds a retyped descriptor and a
		/// type-checking delegate; later calls with the same key return the cached expression.
		/// </summary>
		public QValue InstantiateGenericFunction(QLambdaExpression lambdaExpr, params QValue[] args)
		{
			var tps = Array.ConvertAll<QValue, QTypeInfo>(args, ExpressionCompiler.TypeInfoFromValue);
			GenericFunctionInstantiation inst = new GenericFunctionInstantiation(lambdaExpr, tps);
			QLambdaExpression existing;

			if (!genericFunctionInstCache.TryGetValue(inst, out existing)) {
				FunctionTypeInfo fInfo = (FunctionTypeInfo)lambdaExpr.TypeInfo.Instantiate(null, typeCache, tps);
				FunctionDescriptor fDesc = lambdaExpr.functionDescriptor;

				FunctionDescriptor result = new FunctionDescriptor {
					name = fDesc.name,
					typeInfo = fInfo,
					inArgs = new ArgumentDecl[fDesc.inArgs.Length],
					outArgs = new ArgumentDecl[fDesc.outArgs.Length],
					functionType = fDesc.functionType,
					flags = fDesc.flags
				};

				int i = 0;

				// Declared inputs covered by the instantiated signature take its types, e.g. three
				// inputs with two instantiated types retype the first two and copy the third.
				for (; i < result.inArgs.Length && i < fInfo.inArgTypes.Length; ++i) {
					result.inArgs[i] = new ArgumentDecl(fDesc.inArgs[i].name, fInfo.inArgTypes[i]);
				}

				for (; i < result.inArgs.Length; ++i) {
					result.inArgs[i] = fDesc.inArgs[i];
				}

				i = 0;

				for (; i < result.outArgs.Length; ++i) {
					result.outArgs[i] = new ArgumentDecl(fDesc.outArgs[i].name, fInfo.outArgTypes[i]);
				}

				QLambdaDelegate d = GenericTypes.BuildTypeCheckerAdapter((QLambdaDelegate)lambdaExpr, fInfo, fDesc.name);
				// The new expression shares the original closure, so the closure's reference count
				// is raised first.
				CoreLibrary.Addref(lambdaExpr.closure);
                existing = new QLambdaExpression(result, d, lambdaExpr.closure);
				genericFunctionInstCache[inst] = existing;
			}

			return existing;
		}

		public QTypeInfo TypeFor(Type t)
		{
			return this.TypeFor(t, string.Empty);
		}

		/// <summary>
		/// Wraps a .NET type as an untyped object type without marshalling. The type name comes
		/// from `ClassVisibleAttribute`, including inherited ones, or is "object".
		/// </summary>
		public QTypeInfo TypeFor(Type t, string moduleName)
		{
			QTypeInfo typeInfo;

			if (typeInfoCache.TryGetValue(t, out typeInfo)) {
				return typeInfo;
			}

			string typeName = "object";

			var attr = Attribute.GetCustomAttribute(t, typeof(QObject.ClassVisibleAttribute), true);

			if (attr != null) {
				typeName = ((QObject.ClassVisibleAttribute)attr).className;
			}

			var typeInstance = new TypedObjectInfo(moduleName, typeName);

			typeInstance.flags = TypedObjectInfo.TypedObjectFlags.NoMarshalling | TypedObjectInfo.TypedObjectFlags.UntypedObject;
			typeInstance.containerType = t;
			typeInstance.rawType = t;

			var typeInfoInst = typeInstance.GetInstanceType();
			typeInfoCache[t] = typeInfoInst;

			return typeInfoInst;
		}


		/// <summary>
		/// Pushes exactly one default value for the type; type specs not listed push
		/// `QValue.Empty`.
		/// </summary>
		public void DefaultCtor(QTypeInfo typeInfo)
		{
			// A non-pointer object type is built field by field by the other overload; pointers
			// fall through and yield null.
			if (typeInfo.typedObjectDef != null && !typeInfo.IsPointer) {
				DefaultCtor(typeInfo.typedObjectDef);
				return;
			}

		    var val = QValue.Empty;

			switch (typeInfo.typeSpec) {
				case QValue.Types.QVT_SCALAR:
					val = new QValue(0.0d);
					break;
				case QValue.Types.QVT_COMPLEXSCALAR:
					val = new QValue(new Complex());
					break;
				case QValue.Types.QVT_STRING:
					val = new QValue(string.Empty);
					break;
				case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                {
					var elemInfo = typeInfo.GetElementType();
					Type elemType = elemInfo.GetRawType(ce.TypeEnvironment, false);
					// Without an inferable size the default is an empty 1 x 0 matrix.
					int[] matrixSize = typeInfo.InferMatrixSize() ?? new[] { 1, 0 };
					val = ce.MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, elemType, new ElemMaxDims(elemInfo.max_dims), matrixSize);
					break;
				}
                case QValue.Types.QVT_COMPLEXMATRIX:
				{
					int[] matrixSize = typeInfo.InferMatrixSize() ?? new[] { 1, 0 };
					val = ce.MatrixFactory.CAlloc(AllocationFlags.ForceCPUTarget, ce.ComplexFltType, matrixSize);
					break;
				}
				case QValue.Types.QVT_TYPEDOBJECT:
				{
					if (!typeInfo.IsPointer) {
						DefaultCtor(typeInfo.typedObjectDef);
						val = es.Pop();
					} else {
						val = QTypedObject.Null;
					}
					break;
				}
				case QValue.Types.QVT_UNTYPEDOBJECT:
					val = QObject.Null;
					break;
			}

			es.Push(val);
		}


		/// <summary>
		/// Finalizes the type, creates an instance, and pushes it. Typed objects default every
		/// field recursively; untyped objects default only matrix, cell, complex matrix and typed
		/// object fields, leaving others unset.
		/// </summary>
		public void DefaultCtor(TypedObjectInfo typedObjectInfo)
		{
			if (!typedObjectInfo.IsFinalized) {
				ce.FinalizeType(typedObjectInfo.GetInstanceType(), null);
			}

			if (!typedObjectInfo.IsUntyped) {
				QTypedObject r = typedObjectInfo.CreateInstance<QTypedObject>(ce, true);

				foreach (TypedFieldInfo field in typedObjectInfo.fields.Values) {
					DefaultCtor(field.type);
					QValue val = es.Pop();
					r.SetValue(ce, field.name, val);
					val.Dispose();
				}

				es.Push(r);
			} else {
				QObject r = typedObjectInfo.CreateInstance<QObject>(ce, true);

				foreach (TypedFieldInfo field in typedObjectInfo.fields.Values) {
					QValue.Types tSpec = field.type.typeSpec;

					// Fields of a bound .NET class that its constructor already filled are kept.
					if (field.get != null && field.get(ce, r).type != QValue.Types.QVT_VOID)
						continue;
					if (tSpec == QValue.Types.QVT_MATRIX || tSpec == QValue.Types.QVT_CELLMATRIX || tSpec == QValue.Types.QVT_COMPLEXMATRIX || tSpec == QValue.Types.QVT_TYPEDOBJECT) {
						DefaultCtor(field.type);
						QValue val = es.Pop();
						r[field.name] = val;
						val.Dispose();
					}
				}

				es.Push(r);
			}
		}


		/// <summary>
		/// Returns the character code at one index as a scalar; an out-of-range index yields 0 in
		/// `Zero` mode and throws in any other mode.
		/// </summary>
		public static QValue StringGetAt(IComputationEngine engine, QValue stringVal, BoundaryAccessMode accessMode, int[] indices)
		{
			if (indices.Length != 1) {
				throw new ArgumentException("Only one index expected for string indexing!");
			}

			string s = (string)stringVal.value;
			int i = indices[0];
			float c;

			if (i < 0 || i >= s.Length) {
				if (accessMode == BoundaryAccessMode.Zero) {
					c = 0;
				} else {
					throw new IndexOutOfRangeException(string.Format("Index out of range (0..{0})!", s.Length - 1));
				}
			} else {
				c = s[i];
			}

			return new QValue(c);
		}


		public QValue StringGetAt(QValue stringVal, BoundaryAccessMode accessMode, int[] indices)
		{
			return StringGetAt(ce, stringVal, accessMode, indices);
		}


		/// <summary>
		/// Takes exactly one index argument: a scalar returns one character code as a scalar, while
		/// a colon (void) or a matrix of positions returns a 1 x n row of codes cast to the
		/// engine's float type, even for one position.
		/// </summary>
		public static QValue StringGetSliceAt(IComputationEngine ce, QValue stringVal, BoundaryAccessMode accessMode, params QValue[] qvIndices)
		{
			if (qvIndices.Length != 1) {
				throw new ArgumentException("Only one index expected for string indexing!");
			}

			int[] idx = null;
			string str = (string)stringVal.value;
			int numel = str.Length;
			bool needsMatrix = true;

			for (int j = 0; j < qvIndices.Length; ++j) {
				switch (qvIndices[j].type) {
					// A void index selects every position 0..length-1, e.g. "abc" gives codes for
					// all three characters.
					case QValue.Types.QVT_VOID:
						idx = new int[numel];

						for (int k = 0; k < numel; ++k) {
							idx[k] = k;
						}

						needsMatrix = false;
						break;
					case QValue.Types.QVT_SCALAR:
						idx = new[] { qvIndices[j].ToInt() };
						break;
					case QValue.Types.QVT_MATRIX:
						Matrix m7 = (Matrix)qvIndices[j].value;
						m7.BeginRead();
						idx = CoreUtils.Cast<int>(m7.raw);
						needsMatrix = false;
						m7.Release();
						break;
					default:
						throw new InvalidOperationException("Index has invalid type!");
				}
			}

			if (idx.Length == 1 && needsMatrix) {
				return new QValue((double)str[idx[0]]);
			} else {
				Array index = (Array)GenericTypes.Cast(CoreUtils.Map(idx,
				                                                     i => (int)str[i]
				                                                    ), ce.FltType);
				
				return ce.MatrixFactory.New(AllocationFlags.ForceCPUTarget, index, new[] { 1, index.Length });
			}
		}

		public QValue StringGetSliceAt(QValue stringVal, BoundaryAccessMode accessMode, params QValue[] qvIndices)
		{
			return StringGetSliceAt(ce, stringVal, accessMode, qvIndices);
		}


		/// <summary>
		/// Spread operator: the elements of a vector, or the references of a multi-variable
		/// reference, are pushed as one variadic pack value, which `PushPack` later expands; values
		/// whose `numdims` exceeds 1 are rejected.
		/// </summary>
		public void Unpack(QValue value)
		{
			switch (value.type) {
				case QValue.Types.QVT_MATRIX:
				case QValue.Types.QVT_CELLMATRIX:
					Matrix m = (Matrix)value.value;

					if (m.numdims > 1) {
						throw new InvalidOperationException("The spread operator can only be applied to vectors!");
					}

					m.BeginRead();

					QValue[] vals = new QValue[m.numel];

					for (int i = 0; i < m.numel; ++i) {
						vals[i] = m.GetAt(i);
					}

					PushVariadicArgs(vals);
					break;
				case QValue.Types.QVT_COMPLEXMATRIX:
					Matrix cm = (Matrix)value.value;

					if (cm.numdims > 1) {
						throw new InvalidOperationException("The spread operator can only be applied to vectors!");
					}

					cm.BeginRead();

					vals = new QValue[cm.numel];

					for (int i = 0; i < cm.numel; ++i) {
						vals[i] = cm[i];
					}

					PushVariadicArgs(vals);
					break;
				case QValue.Types.QVT_MULTIVAR_REF:
					QMultiVarRef mv = (QMultiVarRef)value.value;
					PushVariadicArgs(mv.refs);
					break;
				default:
					throw new InvalidOperationException(string.Format("The spread operator is not supported for values of type '{0}'", value.TypeName));
			}
		}


		/// <summary>
		/// Expands a pack onto the stack as separate values and records the extra count. With `pop`
		/// set, the current top value is lifted out and pushed back above the expanded values.
		/// </summary>
		public void PushPack(QValue args, bool pop = false)
		{
			if (args.type != QValue.Types.QVT_VARIADIC_VALS) {
				throw new InvalidOperationException("Invalid value: expected variadic argument pack!");
			}

			QValue[] varargs = (QValue[])args.value;

			QValue v = default(QValue);

			if (pop) {
				v = es.Pop();
			}

			es.Push(varargs);

			if (pop) {
				es.Push(v);
			}

			// The pack filled one argument slot in the compiled count, so it adds length - 1: f(1,
			// ...p) with p holding 3 values turns a count of 2 into 4; an empty pack subtracts 1.
			numVariadicArgs += varargs.Length - 1;
		}


		private void PushVariadicArgs(QValue[] varArgs)
		{
			es.Push(new QValue(QValue.Types.QVT_VARIADIC_VALS, varArgs));
		}


		/// <summary>
		/// Returns the accumulated pack adjustment and resets it, so it applies only to the next
		/// operation that adds it to its compiled argument count.
		/// </summary>
		public int ReadVariadicArgs()
		{
			int nargs = this.numVariadicArgs;
			this.numVariadicArgs = 0;
			return nargs;
		}
	}
}
