using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Computations.CUDA;
using Quasar.Interpreter;
using Quasar.TypeSystem;

namespace Quasar
{
    public partial class NativeInterface
    {
        /// <summary>
        /// Creates a native interface structure with every inline buffer allocated: each array
        /// field marked [MarshalAs(ByValArray, SizeConst = n)] gets an array of n elements, also
        /// inside nested structures, so the structure can be filled (e.g. by
        /// StringMarshaler.WriteString) and marshalled as is.
        /// </summary>
        protected static T New<T>() where T : struct
        {
            return (T)AllocateInlineBuffers(typeof(T));
        }

        private static object AllocateInlineBuffers(Type type)
        {
            object value = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var marshalAs = field.GetCustomAttribute<MarshalAsAttribute>();
                if (field.FieldType.IsArray && marshalAs != null && marshalAs.Value == UnmanagedType.ByValArray)
                    field.SetValue(value, Array.CreateInstance(field.FieldType.GetElementType(), marshalAs.SizeConst));
                else if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum &&
                         field.FieldType.Namespace == typeof(NativeInterface).Namespace)
                    field.SetValue(value, AllocateInlineBuffers(field.FieldType));
            }
            return value;
        }

        /// <summary>
        /// Calls the callback for every type registered in the interpreter's contexts (type names
        /// bound to type values); stops when the callback returns false.
        /// </summary>
        private bool EnumRegisteredTypes(EnumRegisteredTypesCallback callback, IntPtr userData)
        {
            try
            {
                var seen = new HashSet<QTypeInfo>();
                foreach (DirectInterpreter.Context ctx in DirectInterpreter.Contexts)
                {
                    foreach (string name in ((IContext)ctx).Keys)
                    {
                        QValue v = ctx[name];
                        if (v.type == QValue.Types.QVT_TYPEINFO && seen.Add((QTypeInfo)v.value) &&
                            !callback(CreateHandle(v.value), userData))
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the callback for every field of a type with its byte offset in the native
        /// layout, once per requested memory resource (the layout is the same for each).
        /// </summary>
        private bool EnumFields(IntPtr typeHandle, int numOffsets, IntPtr memResources, RuntimeReductionEngine_EnumFieldsCallback callback, IntPtr userData)
        {
            try
            {
                var def = GetObjFromHandle<QTypeInfo>(typeHandle).GetTypedObjectInfo();
                if (def == null)
                    throw new ArgumentException("EnumFields: the type has no fields!");
                foreach (var field in def.GetFields(true))
                {
                    var offsets = Enumerable.Repeat(new IntPtr(field.offset), numOffsets).ToArray();
                    if (!callback(typeHandle, field.name, CreateHandle(field.type), numOffsets, offsets, userData))
                        break;
                }
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the callback for every method of a type with the handles of its argument types
        /// and of its return type.
        /// </summary>
        private bool EnumMethods(IntPtr typeHandle, RuntimeReductionEngine_EnumMethodsCallback callback, IntPtr userData)
        {
            try
            {
                var def = GetObjFromHandle<QTypeInfo>(typeHandle).GetTypedObjectInfo();
                if (def == null)
                    throw new ArgumentException("EnumMethods: the type has no methods!");
                foreach (var method in def.methods.Values)
                {
                    IntPtr inTypes = ToHandleArray(method.inArgs.Select(a => a.type).ToArray());
                    IntPtr outTypes = ToHandleArray(new[] { method.retType });
                    try
                    {
                        if (!callback(typeHandle, method.name, method.inArgs.Length, inTypes, 1, outTypes, (int)method.flags, userData))
                            break;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(inTypes);
                        Marshal.FreeHGlobal(outTypes);
                    }
                }
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        private IntPtr ToHandleArray(QTypeInfo[] types)
        {
            IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, types.Length));
            for (int i = 0; i < types.Length; i++)
                Marshal.WriteIntPtr(array, i * IntPtr.Size, CreateHandle(types[i]));
            return array;
        }

        /// <summary>
        /// The memory resource of a device of the host's engine: the CPU engine has system
        /// memory, the CUDA engine one device; Hyperion devices are numbered (MEMRESOURCE_ID0 + i).
        /// </summary>
        private bool GetMemResourceForDevice(out MemResources result, int deviceIndex)
        {
            IComputationEngine engine = host.ComputationEngine;
            if (engine is CpuEngine)
                result = MemResources.MEMRESOURCE_CPU;
            else if (engine is CuEngine)
                result = MemResources.MEMRESOURCE_SINGLE_CUDA;
            else
                result = (MemResources)((int)MemResources.MEMRESOURCE_ID0 + deviceIndex);
            return true;
        }

        /// <summary>
        /// Native entry point and closure of a lambda whose code lives in a CPU module: the
        /// function pointer goes to pPtr, the handle of its closure (or zero) to pClosure.
        /// </summary>
        private bool GetLambdaFunctionPtr(IntPtr qv, int deviceIndex, IntPtr pPtr, IntPtr pClosure)
        {
            try
            {
                var lambda = UnmarshalValue(qv).value as QLambdaExpression;
                if (lambda == null || lambda.functionDescriptor == null)
                    throw new ArgumentException("GetLambdaFunctionPtr: the value is not a function of a module!");
                var cpu = (host.ComputationEngine.CpuEngine ?? host.ComputationEngine) as CpuEngine;
                if (cpu == null)
                    throw new InvalidOperationException("GetLambdaFunctionPtr: no CPU engine to resolve native functions!");
                var fd = lambda.functionDescriptor;
                Marshal.WriteIntPtr(pPtr, (IntPtr)cpu.GetModuleDeviceFunction(fd.declaring_module, fd.symbol_name ?? fd.name));
                if (pClosure != IntPtr.Zero)
                    Marshal.WriteIntPtr(pClosure, lambda.closure == null ? IntPtr.Zero : CreateHandle(lambda.closure));
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a value from native data into qv: an untyped object wrapping ptr
        /// (TYPE_UNTYPEDOBJECT), otherwise a row vector holding a copy of the dataSize bytes at
        /// data, with the element type of dataType.
        /// </summary>
        private bool UnmarshalPointer(IntPtr qv, IntPtr ptr, IntPtr data, IntPtr dataSize, DataTypes dataType, int deviceIndex, int flags)
        {
            try
            {
                IComputationEngine engine = host.ComputationEngine;
                QValue value;
                if (dataType == DataTypes.TYPE_UNTYPEDOBJECT)
                    value = new QValue(new NativeObjectWrapper(engine, ptr, QTypeInfo.Object));
                else
                {
                    Type elemType = ElemTypeOf(dataType, engine.TypeEnvironment);
                    int elemSize = Marshal.SizeOf(elemType);
                    int numel = (int)(dataSize.ToInt64() / elemSize);
                    Array elems = Array.CreateInstance(elemType, numel);
                    GCHandle h = GCHandle.Alloc(elems, GCHandleType.Pinned);
                    try
                    {
                        Unsafe.UnsafeCopyMemory(h.AddrOfPinnedObject(), data, (long)numel * elemSize);
                    }
                    finally
                    {
                        h.Free();
                    }
                    bool complex = dataType == DataTypes.TYPE_COMPLEXSCALAR || dataType == DataTypes.TYPE_CVEC || dataType == DataTypes.TYPE_CMAT ||
                                   dataType == DataTypes.TYPE_CCUBE || dataType == DataTypes.TYPE_NCCUBE;
                    value = complex ? (QValue)engine.MatrixFactory.Complex(AllocationFlags.None, elems, 1, numel)
                                    : (QValue)engine.MatrixFactory.New(AllocationFlags.None, elems, 1, numel);
                }
                MarshalValue(value, qv);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        private static Type ElemTypeOf(DataTypes dataType, TypeEnvironment env)
        {
            switch (dataType)
            {
                case DataTypes.TYPE_INT8: return typeof(sbyte);
                case DataTypes.TYPE_UINT8: return typeof(byte);
                case DataTypes.TYPE_INT16: return typeof(short);
                case DataTypes.TYPE_UINT16: return typeof(ushort);
                case DataTypes.TYPE_INT: return typeof(int);
                case DataTypes.TYPE_UINT32: return typeof(uint);
                case DataTypes.TYPE_INT64: return typeof(long);
                case DataTypes.TYPE_UINT64: return typeof(ulong);
                case DataTypes.TYPE_COMPLEXSCALAR:
                case DataTypes.TYPE_CVEC:
                case DataTypes.TYPE_CMAT:
                case DataTypes.TYPE_CCUBE:
                case DataTypes.TYPE_NCCUBE:
                    return env.NativeComplexType;
                default:
                    return env.NativeScalarType;
            }
        }

        /// <summary>
        /// Builds an object of the type typeName from its native (marshalled) representation of
        /// size bytes at ptr, into qv.
        /// </summary>
        private bool UnmarshalTypedObject(IntPtr qv, IntPtr ptr, IntPtr size, string typeName, int deviceId, int flags)
        {
            try
            {
                QTypeInfo type = host.ParseType(typeName);
                TypedObjectInfo def = type.GetTypedObjectInfo();
                if (def == null)
                    throw new ArgumentException(string.Format("UnmarshalTypedObject: '{0}' is not an object type!", typeName));
                Type rawType = def.GetRawType(host.ComputationEngine.TypeEnvironment);
                if (size.ToInt64() != Marshal.SizeOf(rawType))
                    throw new ArgumentException(string.Format("UnmarshalTypedObject: '{0}' takes {1} bytes, got {2}!", typeName, Marshal.SizeOf(rawType), size));
                QTypedObject obj = def.CreateInstanceFromRaw(Marshal.PtrToStructure(ptr, rawType), true);
                MarshalValue(new QValue(obj), qv);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adapts a native dynamic dispatcher (method call, field get or set of an object type
        /// defined by a native host) to the runtime: the object handle, the member name and the
        /// marshalled arguments go to the native callback, which writes at most one result; a
        /// non-void result is pushed on the engine's evaluation stack, where the caller takes it.
        /// </summary>
        private TypeSystem.DynamicCallDelegate WrapDynamicCallDelegate(DynamicCallDelegate callback)
        {
            return (ce, obj, methodName, args) =>
            {
                int valueSize = Marshal.SizeOf(QValueNativeType);
                IntPtr inPtr = Marshal.AllocHGlobal(valueSize * Math.Max(1, args.Length));
                IntPtr outPtr = Marshal.AllocHGlobal(valueSize);
                try
                {
                    MarshalArgs(inPtr, args.Length, args);
                    MarshalValue(QValue.Empty, outPtr);
                    if (!callback(CreateHandle(obj), methodName, inPtr, args.Length, outPtr, 1))
                        return false;
                    QValue result = UnmarshalArgs(1, outPtr)[0];
                    if (result.type != QValue.Types.QVT_VOID)
                        ce.EvaluationStack.Push(result);
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(inPtr);
                    Marshal.FreeHGlobal(outPtr);
                }
            };
        }
    }
}
