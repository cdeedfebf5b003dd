using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Quasar.Compiler;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Computations.Runtime.Dynamic
{
    /// <summary>
    /// Calls methods through delegates compiled with DynamicMethod instead of MethodInfo.Invoke:
    /// generic methods closed over types known only at runtime, and native functions of compiled
    /// CPU modules (cdecl, through calli in an emitted type). Compiled delegates are cached.
    /// </summary>
    public static class FastMethodInvoker
    {
        #region Marshalled argument layouts

        /// <summary>
        /// A vector passed to native code: data pointer and length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MarshallableVector
        {
            public IntPtr ptr;
            public int dim1;
        }

        /// <summary>
        /// A matrix passed to native code: data pointer and two dimensions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MarshallableMatrix
        {
            public IntPtr ptr;
            public int dim1, dim2;
        }

        /// <summary>
        /// A cube passed to native code: data pointer and three dimensions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MarshallableCube
        {
            public IntPtr ptr;
            public int dim1, dim2, dim3;
        }

        /// <summary>
        /// A function value passed to native code: function pointer and closure pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MarshallableLambdaExpr
        {
            public IntPtr ptr;
            public IntPtr closurePtr;
        }

        // Arrays of 4 to 16 dimensions: data pointer and a fixed-length dimension vector.
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube4 { public IntPtr ptr; public ivec4 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube5 { public IntPtr ptr; public ivec5 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube6 { public IntPtr ptr; public ivec6 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube7 { public IntPtr ptr; public ivec7 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube8 { public IntPtr ptr; public ivec8 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube9 { public IntPtr ptr; public ivec9 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube10 { public IntPtr ptr; public ivec10 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube11 { public IntPtr ptr; public ivec11 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube12 { public IntPtr ptr; public ivec12 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube13 { public IntPtr ptr; public ivec13 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube14 { public IntPtr ptr; public ivec14 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube15 { public IntPtr ptr; public ivec15 dims; }
        [StructLayout(LayoutKind.Sequential)] public struct MarshallableCube16 { public IntPtr ptr; public ivec16 dims; }

        static readonly Type[] cubeTypes =
        {
            typeof(MarshallableCube4), typeof(MarshallableCube5), typeof(MarshallableCube6), typeof(MarshallableCube7),
            typeof(MarshallableCube8), typeof(MarshallableCube9), typeof(MarshallableCube10), typeof(MarshallableCube11),
            typeof(MarshallableCube12), typeof(MarshallableCube13), typeof(MarshallableCube14), typeof(MarshallableCube15),
            typeof(MarshallableCube16)
        };

        /// <summary>
        /// The first maxDims dimensions of a boxed MarshallableCube4..16.
        /// </summary>
        public static int[] CubeTypeGetDimensions(object cube, int maxDims)
        {
            object dims = cube.GetType().GetField("dims").GetValue(cube);
            int[] result = new int[maxDims];
            GCHandle handle = GCHandle.Alloc(dims, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), result, 0, System.Math.Min(maxDims, Marshal.SizeOf(dims.GetType()) / sizeof(int)));
            }
            finally
            {
                handle.Free();
            }
            return result;
        }

        /// <summary>
        /// The data pointer of a boxed MarshallableCube4..16.
        /// </summary>
        public static IntPtr CubeTypeGetPointer(object cube)
        {
            return (IntPtr)cube.GetType().GetField("ptr").GetValue(cube);
        }

        #endregion

        #region Managed methods

        static readonly Dictionary<MethodInfo, FastInvokeHandler> methodCache = new Dictionary<MethodInfo, FastInvokeHandler>();
        static readonly Dictionary<string, FastInvokeHandler> genericCache = new Dictionary<string, FastInvokeHandler>();

        /// <summary>
        /// Compiles a delegate that calls method with the arguments unpacked from an object array.
        /// The target is ignored for static methods. Arguments passed by reference are written
        /// back into the array; a void method returns null.
        /// </summary>
        public static FastInvokeHandler GetMethodInvoker(MethodInfo method)
        {
            lock (methodCache)
            {
                FastInvokeHandler handler;
                if (methodCache.TryGetValue(method, out handler))
                    return handler;
            }

            var dm = new DynamicMethod(string.Empty, typeof(object), new Type[] { typeof(object), typeof(object[]) }, typeof(FastMethodInvoker).Module, true);
            ILGenerator il = dm.GetILGenerator();
            ParameterInfo[] ps = method.GetParameters();
            var locals = new LocalBuilder[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                locals[i] = il.DeclareLocal(t, true);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldelem_Ref);
                EmitUnbox(il, t);
                il.Emit(OpCodes.Stloc, locals[i]);
            }
            if (!method.IsStatic)
            {
                il.Emit(OpCodes.Ldarg_0);
                if (method.DeclaringType.IsValueType)
                    il.Emit(OpCodes.Unbox, method.DeclaringType);
                else
                    il.Emit(OpCodes.Castclass, method.DeclaringType);
            }
            for (int i = 0; i < ps.Length; i++)
                il.Emit(ps[i].ParameterType.IsByRef ? OpCodes.Ldloca : OpCodes.Ldloc, locals[i]);
            il.Emit(method.IsStatic || method.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, method);
            if (method.ReturnType == typeof(void))
                il.Emit(OpCodes.Ldnull);
            else if (method.ReturnType.IsValueType)
                il.Emit(OpCodes.Box, method.ReturnType);
            for (int i = 0; i < ps.Length; i++)
            {
                if (!ps[i].ParameterType.IsByRef)
                    continue;
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldloc, locals[i]);
                if (locals[i].LocalType.IsValueType)
                    il.Emit(OpCodes.Box, locals[i].LocalType);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Ret);

            var result = (FastInvokeHandler)dm.CreateDelegate(typeof(FastInvokeHandler));
            lock (methodCache)
                methodCache[method] = result;
            return result;
        }

        static void EmitUnbox(ILGenerator il, Type t)
        {
            if (t.IsValueType)
                il.Emit(OpCodes.Unbox_Any, t);
            else if (t != typeof(object))
                il.Emit(OpCodes.Castclass, t);
        }

        /// <summary>
        /// Finds the generic method name of type with as many type parameters as given, closes it
        /// over the type arguments (ordered as the method declares its type parameters, or matched
        /// by type parameter name when names are given) and returns its invoker.
        /// </summary>
        static FastInvokeHandler Instantiate(Type type, string name, bool isStatic, string[] names, Type[] typeArgs)
        {
            string key = string.Format("{0}|{1}|{2}|{3}|{4}", type.AssemblyQualifiedName, name, isStatic,
                names == null ? string.Empty : string.Join(",", names), string.Join(",", typeArgs.Select(t => t.AssemblyQualifiedName)));
            lock (genericCache)
            {
                FastInvokeHandler handler;
                if (genericCache.TryGetValue(key, out handler))
                    return handler;
            }

            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            MethodInfo definition = type.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == typeArgs.Length);
            if (definition == null)
                throw new MissingMethodException(type.FullName, name);

            Type[] ordered = typeArgs;
            if (names != null)
            {
                ordered = definition.GetGenericArguments().Select(p =>
                {
                    int index = Array.IndexOf(names, p.Name);
                    if (index < 0)
                        throw new ArgumentException(string.Format("{0}.{1}: unexpected type parameter '{2}'", type.Name, name, p.Name));
                    return typeArgs[index];
                }).ToArray();
            }

            // An operation given as an open generic type (GenericOperations.Add<,> ...) is closed
            // over the types that its constraint names: T : IGenericBinaryOperation<R, S> gives
            // Add<R, S> for the R and S of this call.
            Type[] parameters = definition.GetGenericArguments();
            ordered = ordered.ToArray();
            for (int i = 0; i < ordered.Length; i++)
            {
                Type constraint = parameters[i].GetGenericParameterConstraints().FirstOrDefault(c => c.IsGenericType);
                if (!ordered[i].IsGenericTypeDefinition || constraint == null)
                    continue;
                Type[] actual = constraint.GetGenericArguments().Select(a => a.IsGenericParameter ? ordered[a.GenericParameterPosition] : a).ToArray();
                Type implemented = ordered[i].GetInterfaces().First(x => x.IsGenericType && x.GetGenericTypeDefinition() == constraint.GetGenericTypeDefinition());
                Type[] implementedArgs = implemented.GetGenericArguments();
                ordered[i] = ordered[i].MakeGenericType(ordered[i].GetGenericArguments().Select(p => actual[Array.IndexOf(implementedArgs, p)]).ToArray());
            }

            FastInvokeHandler result = GetMethodInvoker(definition.MakeGenericMethod(ordered));
            lock (genericCache)
                genericCache[key] = result;
            return result;
        }

        /// <summary>
        /// Invoker of the instance method name&lt;typeArgs&gt; of type.
        /// </summary>
        public static FastInvokeHandler InstantiateGenericMethod(Type type, string name, params Type[] typeArgs)
        {
            return Instantiate(type, name, false, null, typeArgs);
        }

        /// <summary>
        /// Invoker of the static method name&lt;typeArgs&gt; of type.
        /// </summary>
        public static FastInvokeHandler InstantiateStaticGenericMethod(Type type, string name, params Type[] typeArgs)
        {
            return Instantiate(type, name, true, null, typeArgs);
        }

        /// <summary>
        /// Invoker of a static method with type parameters named R (element type), S (its
        /// calculator) and T (the operation), in whatever order the method declares them.
        /// </summary>
        public static FastInvokeHandler InstantiateStaticRTSGenericMethod(Type type, string name, Type R, Type S, Type T)
        {
            return Instantiate(type, name, true, new string[] { "R", "S", "T" }, new Type[] { R, S, T });
        }

        /// <summary>
        /// Invoker of a static method with type parameters named R and S (result element type and
        /// calculator), C and V (input element type and calculator) and T (the operation).
        /// </summary>
        public static FastInvokeHandler InstantiateStaticRSCVTGenericMethod(Type type, string name, Type R, Type S, Type C, Type V, Type T)
        {
            return Instantiate(type, name, true, new string[] { "R", "S", "C", "V", "T" }, new Type[] { R, S, C, V, T });
        }

        #endregion

        #region Native functions

        static readonly Dictionary<IntPtr, Dictionary<string, FastInvokeHandler>> nativeCache = new Dictionary<IntPtr, Dictionary<string, FastInvokeHandler>>();
        static ModuleBuilder tupleModule;
        static readonly Dictionary<string, Type> tupleTypes = new Dictionary<string, Type>();
        static int nativeCallCount;

        /// <summary>
        /// Drops the compiled calls of a native function (when its module is unloaded).
        /// </summary>
        public static void Uncache(IntPtr ptr)
        {
            lock (nativeCache)
                nativeCache.Remove(ptr);
        }

        /// <summary>
        /// Returns an invoker that calls the native (cdecl) function at ptr, compiled for fd. The
        /// invoker takes the marshalled arguments (closure pointer first); their parameter types
        /// are the types of the boxed values, a null argument counts as a null pointer. The
        /// result is: null for kernels and functions without outputs; the value itself for a
        /// single scalar output; otherwise an object array with one value per output, read from
        /// the struct that the native function returns for several outputs.
        /// </summary>
        public static FastInvokeHandler GetPInvokeMethod(FunctionDescriptor fd, IntPtr ptr, TypeEnvironment env)
        {
            bool noResult = fd.functionType == FunctionTypes.KernelFunction || fd.outArgs == null || fd.outArgs.Length == 0;
            Type[] outTypes = noResult ? new Type[0] : fd.outArgs.Select(a => GetNativeType(a, env)).ToArray();
            bool singleScalar = outTypes.Length == 1 && fd.outArgs[0].type.typeSpec == QValue.Types.QVT_SCALAR;
            Type returnType = outTypes.Length == 0 ? typeof(void) : outTypes.Length == 1 ? outTypes[0] : GetTupleType(outTypes);

            return (target, args) =>
            {
                Type[] paramTypes = args.Select(a => a == null ? typeof(IntPtr) : a.GetType()).ToArray();
                object[] callArgs = args.Select(a => a ?? (object)IntPtr.Zero).ToArray();
                string key = returnType.FullName + "(" + string.Join(",", paramTypes.Select(t => t.FullName)) + ")";
                FastInvokeHandler call;
                lock (nativeCache)
                {
                    Dictionary<string, FastInvokeHandler> signatures;
                    if (!nativeCache.TryGetValue(ptr, out signatures))
                        nativeCache[ptr] = signatures = new Dictionary<string, FastInvokeHandler>();
                    if (!signatures.TryGetValue(key, out call))
                        signatures[key] = call = CompileNativeCall(ptr, returnType, paramTypes);
                }
                object ret = call(target, callArgs);
                if (outTypes.Length == 0 || singleScalar)
                    return ret;
                if (outTypes.Length == 1)
                    return new object[] { ret };
                return returnType.GetFields().OrderBy(f => f.MetadataToken).Select(f => f.GetValue(ret)).ToArray();
            };
        }

        /// <summary>
        /// The type in which native code passes a value of the declared kind.
        /// </summary>
        static Type GetNativeType(ArgumentDecl decl, TypeEnvironment env)
        {
            bool single = env.ScalarType == ScalarTypes.Single;
            switch (decl.typeId)
            {
                case KTypeId.scalar: return single ? typeof(float) : typeof(double);
                case KTypeId.iscalar: return typeof(int);
                case KTypeId.cscalar: return single ? typeof(FltComplex) : typeof(Complex);
                case KTypeId.vec:
                case KTypeId.cvec: return typeof(MarshallableVector);
                case KTypeId.mat:
                case KTypeId.cmat: return typeof(MarshallableMatrix);
                case KTypeId.cube:
                case KTypeId.ccube: return typeof(MarshallableCube);
                case KTypeId.ncube:
                case KTypeId.cncube:
                    int maxDims = decl.type.max_dims;
                    if (maxDims < 4 || maxDims > 16)
                        throw new NotSupportedException(string.Format("Arrays of {0} dimensions cannot be passed to native code!", maxDims));
                    return cubeTypes[maxDims - 4];
                case KTypeId.vecX:
                case KTypeId.ivecX:
                case KTypeId.cvecX: return decl.type.GetRawType(env, true);
                case KTypeId.lambda_expression: return typeof(MarshallableLambdaExpr);
                case KTypeId.typed_object: return decl.type.IsPointer ? typeof(IntPtr) : decl.type.GetRawType(env, true);
                default: return typeof(IntPtr);
            }
        }

        /// <summary>
        /// A sequential value type with one field per output, for functions with several outputs.
        /// </summary>
        static Type GetTupleType(Type[] fieldTypes)
        {
            string key = string.Join(",", fieldTypes.Select(t => t.AssemblyQualifiedName));
            lock (tupleTypes)
            {
                Type type;
                if (tupleTypes.TryGetValue(key, out type))
                    return type;
                TypeBuilder tb = GetNativeModule().DefineType("Tuple" + tupleTypes.Count, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, typeof(ValueType));
                for (int i = 0; i < fieldTypes.Length; i++)
                    tb.DefineField("item" + i, fieldTypes[i], FieldAttributes.Public);
                type = tb.CreateType();
                tupleTypes[key] = type;
                return type;
            }
        }

        /// <summary>
        /// The dynamic module of the tuple types and native call invokers; callers hold the lock of tupleTypes.
        /// </summary>
        static ModuleBuilder GetNativeModule()
        {
            if (tupleModule == null)
            {
                var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Quasar.NativeTuples"), AssemblyBuilderAccess.Run);
                tupleModule = assembly.DefineDynamicModule("NativeTuples");
            }
            return tupleModule;
        }

        /// <summary>
        /// Compiles the call as a static method of an emitted type, not a DynamicMethod: Mono
        /// compiles a cdecl calli in a DynamicMethod as a call to a managed-to-native wrapper, passing
        /// the arguments in the native layout while the wrapper reads them in the managed one. On
        /// x86_64 these differ for structs of floating-point numbers or over 16 bytes (small vectors).
        /// </summary>
        static FastInvokeHandler CompileNativeCall(IntPtr ptr, Type returnType, Type[] paramTypes)
        {
            lock (tupleTypes)
            {
                TypeBuilder tb = GetNativeModule().DefineType("NativeCall" + nativeCallCount++, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Abstract);
                MethodBuilder mb = tb.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.Static, typeof(object), new Type[] { typeof(object), typeof(object[]) });
                ILGenerator il = mb.GetILGenerator();
                for (int i = 0; i < paramTypes.Length; i++)
                {
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldelem_Ref);
                    EmitUnbox(il, paramTypes[i]);
                }
                if (IntPtr.Size == 8)
                    il.Emit(OpCodes.Ldc_I8, ptr.ToInt64());
                else
                    il.Emit(OpCodes.Ldc_I4, ptr.ToInt32());
                il.Emit(OpCodes.Conv_I);
                il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, returnType, paramTypes);
                if (returnType == typeof(void))
                    il.Emit(OpCodes.Ldnull);
                else if (returnType.IsValueType)
                    il.Emit(OpCodes.Box, returnType);
                il.Emit(OpCodes.Ret);
                return (FastInvokeHandler)Delegate.CreateDelegate(typeof(FastInvokeHandler), tb.CreateType().GetMethod("Invoke"));
            }
        }

        #endregion
    }
}
