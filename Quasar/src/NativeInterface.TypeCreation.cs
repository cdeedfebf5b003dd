using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mono.Unix;
using System.Reflection;
using System.Linq.Expressions;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Utils;
using ElementType = System.Single;

using FieldInfo = System.Reflection.FieldInfo;
using Quasar.TypeSystem;
using Quasar.Computations.Math;

namespace Quasar {
	public partial class NativeInterface {
		#region API
		protected bool MatrixFactory_New(IntPtr factoryPtr, IntPtr y, AllocationFlags flags, IntPtr elems, long elemBytes, IntPtr elemTypePtr, int nDims, IntPtr dimsPtr)
		{
			var factory = GetObjFromHandle<IMatrixFactory>(factoryPtr);
			var elemType = GetObjFromHandle<QTypeInfo>(elemTypePtr);
			Type elemSysType = elemType.GetRawType(host.ComputationEngine.TypeEnvironment, false);
			// Only value types with sequential or explicit layout are accepted, because their
			// managed layout must match the native bytes copied below.
			bool isBlittable = elemSysType.IsValueType && (elemSysType.IsLayoutSequential || elemSysType.IsExplicitLayout);

			if (!isBlittable)
			{
				SetLastError(new InvalidOperationException(string.Format("Type '{0}' not blittable!", elemType.ToString())));
				return false;
			}

			int[] dims = new int[nDims];
			for (int i = 0; i < nDims; ++i)
			{
				// Dimensions are read as consecutive 32-bit ints, 4 bytes apart.
				dims[i] = Marshal.ReadInt32(new IntPtr(dimsPtr.ToInt64() + 4 * i));
			}

			long nElems = CoreUtils.Prod64(dims);
			// The caller's byte count must equal element size times element count. For example,
			// 4-byte elements with dims {3,4} need 48 bytes.
			long nCmpElemBytes = (Marshal.SizeOf(elemSysType) * nElems);
			if (nCmpElemBytes != elemBytes) {
				SetLastError(new InvalidOperationException(string.Format("Invalid number of bytes given: {0}, expected: {1}", elemBytes, nCmpElemBytes)));
				return false;
			}

			var arrInst = GenericTypes.NewArray(elemSysType, nElems);
			// The array is pinned only while the raw bytes are copied in, so the GC cannot move it
			// during the copy.
			var gch = GCHandle.Alloc(arrInst, GCHandleType.Pinned);
			Unsafe.UnsafeCopyMemory(gch.AddrOfPinnedObject(), elems, nCmpElemBytes);
			gch.Free();

			try {
				var newMatrix = factory.New(flags, arrInst, dims);
				// The new handle is written into the caller-supplied slot y only after the factory
				// succeeds.
				Marshal.WriteIntPtr(y, CreateHandle(newMatrix));
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}
			return true;
		}

		protected ScalarTypes TypeEnvironment_GetScalarType(IntPtr typeEnvPtr)
		{
			var typeEnv = GetObjFromHandle<TypeEnvironment>(typeEnvPtr);
			return typeEnv.ScalarType;
		}

		protected bool RuntimeReductionEngine_Add(IntPtr rrePtr, string searchExpr, IntPtr action, IntPtr whereClause, int unusedFlags)
		{
			try {
				var rre = GetObjFromHandle<RuntimeReductionEngine>(rrePtr);
				var actionExpr = GetObjFromHandle<QLambdaExpression>(action);
				// A zero where-clause handle means the rule has no condition.
				var whereExpr = whereClause == IntPtr.Zero ? null : GetObjFromHandle<QLambdaExpression>(whereClause);

				rre.Add(searchExpr, actionExpr, whereExpr, host.TypeResolver);
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}
			return true;
		}

		protected bool RuntimeReductionEngine_Remove(IntPtr rrePtr, string searchExpr, int unusedFlags)
		{
			try {
				var rre = GetObjFromHandle<RuntimeReductionEngine>(rrePtr);


				// Removal parses the search text into a tree, whereas Add is given the raw string.
				rre.Remove(ExpressionTree.Parse(searchExpr));
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}

			return true;
		}


		protected IntPtr CreateType(string moduleName, string typeName, CreateTypeFlags createTypeFlags)
		{
			return CreateHandle(host.CreateType(moduleName, typeName, createTypeFlags));
		}

		protected bool AddField(IntPtr typeHandle, string fieldName, IntPtr fieldType)
		{
			try {
				var type = GetObjFromHandle<QTypeInfo>(typeHandle);
				var fieldTypeV = GetObjFromHandle<QTypeInfo>(fieldType);
				host.AddField(type, fieldName, fieldTypeV);
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}
			return true;
		}

		private unsafe bool AddFieldWithOffset(IntPtr typeHandle, string fieldName, IntPtr fieldType, IntPtr offset)
		{
			try {
				var type = GetObjFromHandle<QTypeInfo>(typeHandle);
				var fieldTypeV = GetObjFromHandle<QTypeInfo>(fieldType);
				host.AddFieldWithOffset(type, fieldName, fieldTypeV, offset.ToInt32());
				var fieldInfo = type.typedObjectDef.fields[fieldName];

				var fieldAdapter = new GenericTypes.FieldAdapter {
					get = (IComputationEngine ce, Object obj) => {
						ObjectMetaInfo metaInfo;
						// Objects not registered in objectInfo have no native memory to read from,
						// so this throws.
						if (!objectInfo.TryGetValue(obj, out metaInfo)) {
							throw new InvalidOperationException();
						}
						var objPtr = metaInfo.handle;
						// The field address is the object's native handle plus the byte offset
						// registered for this field, so the offset must fit inside the object's
						// memory block.
						var fieldPtr = IntPtr.Add(objPtr, fieldInfo.offset);
						var val = QValue.Empty;

						switch (fieldInfo.type.typeSpec) {
							case QValue.Types.QVT_VOID:
								val = UnmarshalValue(fieldPtr);
								break;
							case QValue.Types.QVT_SCALAR:
								// Only the integer-related flag bits pick the storage width and
								// signedness. With none of them set, the field holds a float or a
								// double depending on the engine's float type.
								switch (fieldInfo.type.flags & (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint64)) {
									case QTypeInfo.Flags.None:
										if (ce.FltType == typeof(float))
											val = new QValue(*((float*)fieldPtr.ToPointer()));
										else
											val = new QValue(*((double*)fieldPtr.ToPointer()));
										break;
									// Each combination of integer flags stands for one width and
									// signedness: Integer alone and Integer|int8|uint16 are read
									// as 32-bit signed, and Integer|uint8|uint16 is read as 32-bit
									// unsigned.
									case QTypeInfo.Flags.Integer:
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint16:
										val = new QValue(Marshal.ReadInt32(fieldPtr));
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8:
										val = new QValue((sbyte)Marshal.ReadByte(fieldPtr));
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8:
										val = new QValue(Marshal.ReadInt16(fieldPtr));
										break;
									// With all four of Integer, int8, uint8 and uint16 set, the
									// field is read as a 64-bit signed value. Integer|uint64 is
									// read as 64-bit unsigned.
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16:
										val = new QValue(Marshal.ReadInt64(fieldPtr));
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16:
										val = new QValue((uint)Marshal.ReadInt32(fieldPtr));
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8:
										val = new QValue(Marshal.ReadByte(fieldPtr));
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint16:
										val = new QValue((ushort)Marshal.ReadInt16(fieldPtr));
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint64:
										val = new QValue((ulong)Marshal.ReadInt64(fieldPtr));
										break;
									default:
										throw new NotImplementedException();
								}
								break;
							default:
								throw new NotImplementedException();
						}
						return val;
					},
					set = (IComputationEngine ce, Object obj, QValue val) => {
						ObjectMetaInfo metaInfo;
						if (!objectInfo.TryGetValue(obj, out metaInfo)) {
							throw new InvalidOperationException();
						}

						var objPtr = metaInfo.handle;
						var fieldPtr = IntPtr.Add(objPtr, fieldInfo.offset);

						switch (fieldInfo.type.typeSpec) {
							case QValue.Types.QVT_VOID:
								// The old value stored in the slot is disposed and the new one is
								// retained before it is written, so the slot owns exactly one
								// reference.
								UnmarshalValue(fieldPtr).Dispose();
								val.Retain();
								MarshalValue(val, fieldPtr);
								break;
							case QValue.Types.QVT_SCALAR:
								switch (fieldInfo.type.flags & (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint64)) {
									case QTypeInfo.Flags.None:
										if (ce.FltType == typeof(float))
											*((float*)fieldPtr.ToPointer()) = val.ToFloat();
										else
											*((double*)fieldPtr.ToPointer()) = val.ToDouble();
										break;
									// Signed and unsigned variants of the same width share one
									// write path. The value is truncated to the field width; for
									// example, 300 written to an 8-bit field stores 44.
									case QTypeInfo.Flags.Integer:
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint16:
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16:
										Marshal.WriteInt32(fieldPtr, val.ToInt());
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8:
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8:
										Marshal.WriteByte(fieldPtr, (byte)val.ToInt());
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8:
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint16:
										Marshal.WriteInt16(fieldPtr, (short)val.ToInt32());
										break;
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16:
									case QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint64:
										Marshal.WriteInt64(fieldPtr, val.ToInt64());
										break;
									default:
										throw new NotImplementedException();
								}
								break;
							default:
								throw new NotImplementedException();
						}
					}
				};

				// The adapter is built eagerly and only wrapped in a Lazy so it matches the type
				// that the field info expects.
				fieldInfo.adapter = new Lazy<GenericTypes.FieldAdapter>(() => fieldAdapter);

			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}

			return true;
		}

		private bool AddProperty(IntPtr typeHandle, string propertyName, IntPtr propertyType, IntPtr getProperty, IntPtr setProperty)
		{
			throw new NotSupportedException();
		}

		private bool InheritType(IntPtr objTypeHandle, IntPtr baseTypeHandle)
		{
			try {
				var objType = GetObjFromHandle<QTypeInfo>(objTypeHandle);
				var baseType = GetObjFromHandle<QTypeInfo>(baseTypeHandle);
				host.Type_InheritType(objType, baseType);
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}
			return true;
		}

		private bool SetContructor(IntPtr objType, IntPtr constructor)
		{
			throw new NotSupportedException();
		}

#if QUASAR_NATIVEINTERFACE_V6
		private TypeSystem.DynamicCallDelegate WrapDynamicCallDelegate(DynamicCallDelegate callback)
		{
			return (methodName, ce, obj, retType, argVals) => {
				// The method name and return type name are passed to native code as ANSI strings
				// in unmanaged memory. They are freed only after the callback returns.
				var cStrMethodName = Marshal.StringToHGlobalAnsi(methodName);
				var cStrRetType = Marshal.StringToHGlobalAnsi(PrintUtils.TypeName(retType));
				var qValToHandle = new Dictionary<IntPtr, QValue>();
				// One handle per argument is recorded here so it can be released after the call.
				foreach (var val in argVals) {
					var valPtr = NativeInterface.CreateHandle(val);
					qValToHandle.Add(valPtr, val);
				}

				// argsPtr is a native array of argVals.Length handle pointers, one per IntPtr.Size
				// slot.
				var argsPtr = Marshal.AllocHGlobal(IntPtr.Size * argVals.Length);
				for (int i = 0; i < argVals.Length; ++i) {
					Marshal.WriteIntPtr(new IntPtr(argsPtr.ToInt64() + i * IntPtr.Size), NativeInterface.CreateHandle(argVals[i]));
				}

				// The object handle lives only for the duration of the callback.
				NativeInterface.MarshalObjectHandle objHandle = new NativeInterface.MarshalObjectHandle(obj);
				var retVal = callback(cStrMethodName, objHandle.h, cStrRetType, argsPtr, argVals.Length, ce.TypeEnvironment.ScalarType);

				objHandle.Dispose();
				for (int i = 0; i < argVals.Length; ++i) {
					NativeInterface.ReleaseMarshalledValue(Marshal.ReadIntPtr(new IntPtr(argsPtr.ToInt64() + i * IntPtr.Size)), argVals[i]);
				}
				Marshal.FreeHGlobal(argsPtr);

				QValue resultVal = null;
				// A return handle that does not map to a QValue becomes an
				// InvalidOperationException, thrown to the caller of the dispatcher.
				if (!NativeInterface.QueryQValue(retVal, out resultVal)) {
					throw new InvalidOperationException();
				}
				foreach(var dict in qValToHandle) {
					NativeInterface.ReleaseMarshalledValue(dict.Key, dict.Value);
				}
				Marshal.FreeHGlobal(cStrMethodName);
				Marshal.FreeHGlobal(cStrRetType);

				// The result is retained before it is returned, so the caller takes ownership of
				// one reference.
				resultVal.Retain();

				return resultVal;
			};
		}
#endif

		private bool SetDynamicDispatcher(IntPtr objType, DynamicDispatchers disp, DynamicCallDelegate callback)
		{
			try {
				var _objType = GetObjFromHandle<QTypeInfo>(objType);
				// Each dispatcher kind replaces any delegate previously set for that kind on the
				// type.
				switch (disp) {
					case DynamicDispatchers.MethodCall:
						_objType.typedObjectDef.dynamicMethodCall = WrapDynamicCallDelegate(callback);
						break;
					case DynamicDispatchers.FieldGet:
						_objType.typedObjectDef.dynamicFieldGet = WrapDynamicCallDelegate(callback);
						break;
					case DynamicDispatchers.FieldSet:
						_objType.typedObjectDef.dynamicFieldSet = WrapDynamicCallDelegate(callback);
						break;
					default:
						throw new InvalidOperationException();
				}
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}
			return true;
		}

		private bool TypeInstantiateType(IntPtr typeHandle, IntPtr instanceTypeParamHandles, int numTypeParams, out IntPtr retVal)
		{
			try {
				var fType = GetObjFromHandle<QTypeInfo>(typeHandle);
				// numTypeParams handles are read from the native array at
				// instanceTypeParamHandles.
				var instTypeParams = GetObjsFromHandle<QTypeInfo>(instanceTypeParamHandles, numTypeParams);
				var retType = host.Type_InstantiateType(fType, instTypeParams);
				retVal = CreateHandle(retType);
			} catch(Exception ex) {
				// On failure, the out handle is set to zero so the caller never sees an
				// uninitialised value.
				retVal = IntPtr.Zero;
				SetLastError(ex);
				return false;
			}

			return true;
		}

		private bool TypeGetElementType(IntPtr typeHandle, out IntPtr retVal)
		{
			try {
				var typeRef = GetObjFromHandle<QTypeInfo>(typeHandle);
				var retType = host.Type_GetElementType(typeRef);
				retVal = CreateHandle(retType);
			} catch(Exception ex) {
				retVal = IntPtr.Zero;
				SetLastError(ex);
				return false;
			}

			return true;
		}

		private bool CreateTypeClass(IntPtr elemTypeHandles, int elemCount, out IntPtr retVal)
		{
			try {
				var elemTypes = GetObjsFromHandle<QTypeInfo>(elemTypeHandles, elemCount);
				var retType = host.CreateTypeClass(elemTypes);
				retVal = CreateHandle(retType);
			} catch(Exception ex) {
				retVal = IntPtr.Zero;
				SetLastError(ex);
				return false;
			}
			return true;
		}

		private bool CreatePointerType(IntPtr typeHandle, out IntPtr retVal)
		{
			try {
				var type = GetObjFromHandle<QTypeInfo>(typeHandle);
				var retType = host.CreatePointerType(type);
				retVal = CreateHandle(retType);
			} catch(Exception ex) {
				retVal = IntPtr.Zero;
				SetLastError(ex);
				return false;
			}
			return true;
		}

		private bool CreateFunctionType(FunctionTypes functionType, IntPtr inputTypeHandles, int numInputTypes, IntPtr outputTypeHandles, int numOutputTypes, FunctionTypeFlags flags, out IntPtr retVal)
		{
			try {
				var inputTypes = GetObjsFromHandle<QTypeInfo>(inputTypeHandles, numInputTypes);
				var outputTypes = GetObjsFromHandle<QTypeInfo>(outputTypeHandles, numOutputTypes);

				var retType = host.CreateFunctionType(functionType, inputTypes, outputTypes, flags);
				retVal = CreateHandle(retType);
			} catch(Exception ex) {
				retVal = IntPtr.Zero;
				SetLastError(ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Unlike most entry points here, this one does not catch exceptions, so failures are not
		/// reported through the last-error mechanism.
		/// </summary>
		protected IntPtr AddParameter(IntPtr typeHandle, IntPtr typeParamHandle)
		{
			var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
			var typeParam = GetObjFromHandle<TypeParameter>(typeParamHandle);

			var typeDef = host.AddParameter(typeInfo, typeParam);
			return CreateHandle(typeDef);
		}

		/// <summary>
		/// Any error the host raises while finalizing is turned into a last error and a false
		/// return.
		/// </summary>
		protected bool FinalizeType(IntPtr typeHandle)
		{
			try {
				var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
				host.FinalizeType(typeInfo);
			} catch(Exception ex) {
				SetLastError(ex);
				return false;
			}
			return true;
		}
		#endregion
	}
}
