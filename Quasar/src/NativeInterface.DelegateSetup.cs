/*
 * Connects native callers to the managed host: SetupDelegates fills the native function table with
 * delegates bound to this instance, and the entry points translate between native handles and
 * managed objects. Native code never sees managed objects. It gets opaque handles from
 * CreateHandle or RegisterInstance, which are kept in two maps: handle to object, and object to
 * handle plus an external reference count. Most entry points resolve their handles with
 * GetObjFromHandle, call the host, and marshal results into caller-supplied memory. Failures
 * inside their try blocks are stored with SetLastError and signalled by returning false, and
 * GetLastError later turns the stored exception into native strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.TypeSystem;

namespace Quasar
{
    using System.Diagnostics;

    public partial class NativeInterface
    {
        /// <summary>
        /// Setup delegates on the context. Sets up all available API functions.
        /// </summary>
        /// <param name="initParams">The <see cref="Quasar.NativeInterface.QuasarContext"/> to set the functions on.</param>
        protected void SetupDelegates(ref QuasarContext initParams)
        {
            // Every slot of the table is bound to a method of this instance, so native calls
            // through the table reach this object's handle maps and host.
            initParams.close = Close;
            initParams.functionExists = FunctionExists;
            initParams.delete = DeleteHandle;

            initParams.parseType = ParseType;
            initParams.createNDMatrix = CreateNDMatrix;
            initParams.createString = CreateString;
            initParams.createObject = CreateObject;
            initParams.createLambda = CreateLambda;

            initParams.functionCall = FunctionCall;
			initParams.functionCallIndirect = FunctionCallIndirect;
            initParams.addRef = AddRef;
            initParams.release = Release;

            initParams.@lock = Lock;
            initParams.unlock = Unlock;

            initParams.readVariable = ReadVariable;
            initParams.writeVariable = WriteVariable;
            initParams.getField = GetField;
            initParams.setField = SetField;

            initParams.createType = CreateType;
            initParams.addField = AddField;
            initParams.addParameter = AddParameter;
            initParams.finalizeType = FinalizeType;

            // desition: module loading is the responsibility for the host (as opposed to the Quasar engine)
            initParams.loadSourceModule = LoadSourceModule;
            initParams.loadBinaryModule = LoadBinaryModule;
            initParams.LoadModuleFromSourceDelegate = LoadModuleFromSource;

            initParams.lookupFunction = LookupFunction;
            initParams.getType = GetType;
            // These two go straight to RuntimeSystem rather than through the host. The lambda
            // fixes HandleMessageLoop's argument to false so it fits the parameterless doEvents
            // slot.
            initParams.runApp = RuntimeSystem.WaitTillFinished;
            initParams.doEvents = () => RuntimeSystem.HandleMessageLoop(false);

            initParams.lookupMethod = LookupMethod;
            initParams.methodCall = MethodCall;

            initParams.enableProfiling = EnableProfiling;
            initParams.getComputationEngine = GetComputationEngine;

            initParams.computationEngine_GetName = ComputationEngine_GetName;
            initParams.computationEngine_GetEvaluationStack = ComputationEngine_GetEvaluationStack;
            initParams.computationEngine_GetMatrixFactory = ComputationEngine_GetMatrixFactory;
            initParams.computationEngine_GetTypeEnvironment = ComputationEngine_GetTypeEnvironment;
            initParams.computationEngine_GetRuntimeReductionEngine = ComputationEngine_GetRuntimeReductionEngine;
            initParams.computationEngine_Process = ComputationEngine_Process;
            initParams.computationEngine_ConstructMatrix = ComputationEngine_ConstructMatrix;
            initParams.computationEngine_ConstructCellMatrix = ComputationEngine_ConstructCellMatrix;
            initParams.computationEngine_FunctionCall = ComputationEngine_FunctionCall;
            initParams.computationEngine_FunctionExists = ComputationEngine_FunctionExists;
            initParams.computationEngine_ArrayGetAt = ComputationEngine_ArrayGetAt;
            initParams.computationEngine_ArraySetAt = ComputationEngine_ArraySetAt;
            initParams.computationEngine_Synchronize = ComputationEngine_Synchronize;

            initParams.stack_PushMultiple = Stack_PushMultiple;
            initParams.stack_PopMultiple = Stack_PopMultiple;
            initParams.stack_PopContext = Stack_PopContext;
            initParams.stack_PushContext = Stack_PushContext;
            initParams.stack_Clear = Stack_Clear;
            initParams.stack_Process = Stack_Process;
            initParams.stack_FunctionCall = Stack_FunctionCall;
            initParams.stack_ArrayGetAt = Stack_ArrayGetAt;
            initParams.stack_ArraySetAt = Stack_ArraySetAt;
            initParams.stack_Evaluate = Stack_Evaluate;
            initParams.stack_GetCount = Stack_GetCount;

            initParams.matrixFactory_New = MatrixFactory_New;
            initParams.typeEnvironment_GetScalarType = TypeEnvironment_GetScalarType;
            initParams.runtimeReductionEngine_Add = RuntimeReductionEngine_Add;
            initParams.runtimeReductionEngine_Remove = RuntimeReductionEngine_Remove;

            initParams.queryProperty = QueryProperty;
            initParams.unloadModule = UnloadModule;
            initParams.computationEngine_parallelDo = ComputationEngine_ParallelDo;
            initParams.computationEngine_serialDo = ComputationEngine_SerialDo;

            initParams.getNDims = GetNDims;
            initParams.getLastError = GetLastError;
            initParams.getString = GetString;
            initParams.registerModule = RegisterModule;
            initParams.loadFunction = LoadFunction;
            initParams.typeGetString = TypeGetString;
            initParams.typeGetInfo = TypeGetInfo;
            initParams.typeIsStatic = TypeIsStatic;
            initParams.typeGetElementTypeAtPosition = TypeGetElementTypeAtPosition;
            initParams.typeCompareToSpecification = TypeCompareToSpecification;
            initParams.createNamedParam = CreateNamedParam;

            initParams.methodCallDirect = MethodCallDirect;

            initParams.getMachineInfo = GetMachineInfo;
            initParams.freeMachineInfo = FreeMachineInfo;

            initParams.openDevice = OpenDevice;
            initParams.closeDevice = CloseDevice;

            initParams.createGeneric = CreateGeneric;
            initParams.addLambdaDestroyCallback = AddLambdaDestroyCallback;

            initParams.addFieldWithOffset = AddFieldWithOffset;
            initParams.addProperty = AddProperty;

            initParams.inheritType = InheritType;
            initParams.setContructor = SetContructor;

            initParams.typeInstantiateType = TypeInstantiateType;
            initParams.typeGetElementType = TypeGetElementType;
            initParams.createTypeClass = CreateTypeClass;
            initParams.createPointerType = CreatePointerType;
            initParams.createFunctionType = CreateFunctionType;
            initParams.createTypeParameter = CreateTypeParameter;

            initParams.runtimeReductionEngine_Add_V2 = RuntimeReductionEngine_Add_V2;
            initParams.typeGetClassInfo = Type_GetClassInfo;

            initParams.enumRegisteredTypes = EnumRegisteredTypes;
            initParams.enumFields = EnumFields;
            initParams.enumFunctions = EnumFunctions;
            initParams.enumFields2 = EnumFields2;
            initParams.enumMethods = EnumMethods;
            initParams.enumVariables = EnumVariables;
            initParams.getRawSizeOfType = GetRawSizeOfType;

            initParams.getMemResourceForDevice = GetMemResourceForDevice;

            initParams.setupKernelFunction = SetupKernelFunction;
            initParams.setupDeviceFunction = SetupDeviceFunction;
            initParams.launchKernel = LaunchKernel;
            initParams.isKernelInitialized = IsKernelInitialized;
            initParams.getDataPtr = GetDataPtr;
            initParams.getLambdaFunctionPtr = GetLambdaFunctionPtr;

            initParams.unmarshalPointer = UnmarshalPointer;
            initParams.unmarshalTypedObject = UnmarshalTypedObject;

            initParams.registerInstance = RegisterInstance;
            initParams.registerModuleFromData = RegisterModuleFromData;
            initParams.setDynamicDispatcher = SetDynamicDispatcher;

            initParams.parseNamedParam = ParseNamedParam;
            initParams.freeString = FreeString;

            // GC-pin to avoid delegates from being collected during native lifetime
            keepAlive = GCHandle.Alloc(initParams);
        }

        /// <summary>
        /// The host reports size and alignment as ints, and each is written as a pointer-sized
        /// value. On 64-bit a size of 12 is written as an 8-byte 12. A zero output pointer skips
        /// that output.
        /// </summary>
        bool GetRawSizeOfType(IntPtr typeHandle, MemResources memResource, IntPtr psize, IntPtr palignment)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            int sizeInBytes;
            int alignment;
            host.GetRawSizeOfType(typeInfo, memResource, out sizeInBytes, out alignment);

            if (psize != IntPtr.Zero)
                Marshal.WriteIntPtr(psize, new IntPtr(sizeInBytes));

            if (palignment != IntPtr.Zero)
                Marshal.WriteIntPtr(palignment, new IntPtr(alignment));

            return true;
        }

        bool AddLambdaDestroyCallback(IntPtr lambda, DisposeClosureDelegate disposeDelegate)
        {
            var qlambda = GetObjFromHandle<QLambdaExpression>(lambda);
            return false;
        }

        /// <summary>
        /// Arguments are unmarshalled without the extra reference that UnmarshalArgs adds by
        /// default; the values go straight into the generic value built by the host.
        /// </summary>
        bool CreateGeneric(IntPtr typeHandle, int nArgsIn, IntPtr argsIn, IntPtr argOut)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            var args = UnmarshalArgs(nArgsIn, argsIn, false);
            try
            {
                var retval = host.CreateGeneric(typeInfo, args);
                MarshalValue(retval, argOut);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        IntPtr CreateNamedParam(string paramName, IntPtr value)
        {
            // The handle refers to the QNamedParam object itself, not to the QValue wrapping it.
            var retval = host.CreateNamedParam(paramName, UnmarshalValue(value));
            return CreateHandle(retval.value);
        }

        bool ParseNamedParam(IntPtr qvNamedParam, out IntPtr strVal, out int strLength, IntPtr qvValue)
        {
            var qv = UnmarshalValue(qvNamedParam);
            try
            {
                // A value that is not a QNamedParam makes this cast throw, which takes the catch
                // path, zeroes both string outputs and returns false.
                var namedParam = (QNamedParam)qv.value;
                GetString(namedParam.paramName, out strVal, out strLength);
                // The extra reference belongs to the native receiver of qvValue, since the named
                // parameter keeps its own reference to the same value.
                namedParam.value.Retain();
                MarshalValue(namedParam.value, qvValue);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                strVal = IntPtr.Zero;
                strLength = 0;
                return false;
            }

            return true;
        }

        void FreeString(IntPtr strVal)
        {
            // Releases a string produced by GetString through the same StringMarshaler instance
            // that allocated it.
            StringMarshaler.Instance.CleanUpNativeData(strVal);
        }

        bool TypeGetInfo(IntPtr typeHandle, IntPtr dataType, IntPtr maxDims, IntPtr vectorLength, IntPtr accessModifier, IntPtr isIntegerType, IntPtr isPointer)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            // Each output pointer is optional, and a zero pointer leaves that property unwritten.
            // All outputs are 32-bit ints except the two flags, which are single bytes.
            if (dataType != IntPtr.Zero)
                Marshal.WriteInt32(dataType, (int) host.Type_GetDatatype(typeInfo));

            if (maxDims != IntPtr.Zero)
                Marshal.WriteInt32(maxDims, typeInfo.max_dims);

            if (vectorLength != IntPtr.Zero)
                Marshal.WriteInt32(vectorLength, typeInfo.typeLength ?? -1);

            if (accessModifier != IntPtr.Zero)
                Marshal.WriteInt32(accessModifier, (int) typeInfo.access_modifier);

            if (isIntegerType != IntPtr.Zero)
                Marshal.WriteByte(isIntegerType, Convert.ToByte(typeInfo.flags.HasFlag(QTypeInfo.Flags.Integer)));

            if (isPointer != IntPtr.Zero)
                Marshal.WriteByte(isPointer, Convert.ToByte(typeInfo.IsPointer));

            return true;
        }

        bool TypeIsStatic(IntPtr typeHandle, out bool result)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            result = typeInfo.IsStatic;
            return true;
        }

        bool TypeGetElementTypeAtPosition(IntPtr typeHandle, int numDims, IntPtr posPtr, out IntPtr retVal)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            try
            {
                // With no position given, the plain element type is returned. Otherwise the
                // element type is looked up for a specific index tuple.
                if (numDims == 0)
                {
                    retVal = CreateHandle(typeInfo.GetElementType());
                }
                else
                {
                    // The native caller supplies numDims 32-bit ints. For numDims = 3, twelve
                    // bytes are copied from posPtr.
                    var pos = new int[numDims];
                    Marshal.Copy(posPtr, pos, 0, numDims);
                    retVal = CreateHandle(typeInfo.GetElementTypeAtPosition(pos));
                }
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                retVal = IntPtr.Zero;
                return false;
            }

            return true;
        }

        bool TypeCompareToSpecification(IntPtr typeHandle, IntPtr specTypeHandle, out bool result)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            var specTypeInfo = GetObjFromHandle<QTypeInfo>(specTypeHandle);
            try
            {
                // Only full compliance counts as true; any other comparison result gives false
                // with a true return value.
                result = (typeInfo.CompareToSpecification(specTypeInfo) == TypeComparisonResult.Comply);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                result = false;
                return false;
            }

            return true;
        }

        bool TypeGetString(IntPtr typeHandle, out IntPtr strVal, out int strLength)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            // The type is rendered with its ToString text and returned as a native string that
            // FreeString releases.
            return GetString(typeInfo.ToString(), out strVal, out strLength);
        }

        bool LoadFunction(IntPtr qValue, IntPtr hClosureArgs, string moduleName, string functionSignature, string funcName, int flags, PlatformTargets platformTargets, ref LoadFunctionParams @params)
        {
            try
            {
                // Optional settings are read only when their bit is set in @params.flags. Without
                // LFP_COMPLEXITY_SET the complexity is 10, and without LFP_SHAREDMEMSIZE_SET the
                // shared memory size is 0.
                int complexity = @params.flags.HasFlag(LoadFunctionParamsSet.LFP_COMPLEXITY_SET) ? @params.complexity : 10;
                int sharedMemSize = @params.flags.HasFlag(LoadFunctionParamsSet.LFP_SHAREDMEMSIZE_SET) ? @params.sharedMemSize : 0;
				// A zero handle means the function has no closure arguments, and null is passed
				// on.
				var typedClosureArgs = hClosureArgs==IntPtr.Zero ? null : GetObjFromHandle<QTypedObject>(hClosureArgs);
				var retval = host.LoadFunction(
                    typedClosureArgs,
                    moduleName,
                    functionSignature,
                    funcName,
                    (FunctionFlags)(uint)flags,
                    platformTargets,
                    complexity,
                    sharedMemSize,
                    0.0
                    );
                // The lambda created by the host is written into the caller's value slot at
                // qValue.
                MarshalValue(retval, qValue);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        bool RegisterModule(RegisterModuleOptions options, string moduleName, string fileName, RegisterModuleFlags flags)
        {
            try
            {
                // Any exception from the engine's module loading becomes a stored error and a
                // false return.
                host.RegisterModule(options, moduleName, fileName, flags);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        bool RegisterModuleFromData(RegisterModuleOptions options, string moduleName, IntPtr data, IntPtr dataSize, RegisterModuleFlags flags)
        {
            try
            {
                // The host's argument order differs from this entry point's: the data and size
                // come before the module name.
                host.RegisterModuleFromData(options, data, dataSize, moduleName, flags);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        bool GetString(IntPtr strHandle, out IntPtr strVal, out int strLength)
        {
            // Any registered object is accepted, and its ToString text is returned.
            var str = GetObjFromHandle<Object>(strHandle).ToString();
            return GetString(str, out strVal, out strLength);
        }

        bool GetString(string str, out IntPtr strVal, out int strLength)
        {
            // The length is the count of UTF-16 characters, and 0 for null. This method returns
            // true in both cases, so the chained calls in GetLastError run to the end.
            strLength = str == null ? 0 : str.Length;
            strVal = StringMarshaler.Instance.MarshalManagedToNative(str);
            return true;
        }

        bool GetLastError(out IntPtr source, out int sourceLen, out IntPtr errorMessage, out int errorMessageLen, out IntPtr stackTrace, out int stackTraceLen)
        {
            // All outputs are zeroed first so that a false return, when no error is stored, leaves
            // no stale pointers.
            source = new IntPtr(0);
            sourceLen = 0;
            errorMessage = new IntPtr(0);
            errorMessageLen = 0;
            stackTrace = new IntPtr(0);
            stackTraceLen = 0;

            if (lastError == null)
                return false;

            // The error message carries the exception message followed by its stack trace. The
            // stack trace is also returned separately in stackTrace.
            var message = new StringBuilder(lastError.Message + "\n" + lastError.StackTrace);
            var rex = lastError as DirectInterpreter.RuntimeError;
            // For interpreter runtime errors tied to a program, one more line names the module,
            // the line number and that line's source text.
            if (rex != null && rex.Program != null)
            {
                message.AppendLine();
                message.AppendFormat("--- at {0} line {1}: {2}", rex.Program.module_name, rex.LineNumber, rex.Program.GetCodeLine(rex.LineNumber));
            }

            // Three strings are allocated here; each non-zero pointer needs FreeString.
            return GetString(lastError.Source, out source, out sourceLen)
                   && GetString(message.ToString(), out errorMessage, out errorMessageLen)
                   && GetString(lastError.StackTrace, out stackTrace, out stackTraceLen);
        }

        bool FunctionExists(string functionName)
        {
            // Without an interpreter, every name reports as missing.
            if (host.Interpreter != null && host.Interpreter.FunctionExists(functionName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes nArgs values as a packed array of the native value struct whose layout matches
        /// the process bitness. On 64-bit, value i goes to ptrArgsOut + i * sizeof(QValue_t64), so
        /// i = 2 lands two struct sizes past the start. The destination must hold nArgs structs,
        /// and qvArgs must have at least nArgs entries.
        /// </summary>
        protected unsafe void MarshalArgs(IntPtr ptrArgsOut, int nArgs, QValue[] qvArgs)
        {
            for (int i = 0; i < nArgs; ++i)
            {
                // IntPtr.Size is 4 in a 32-bit process, and that selects the 32-bit struct layout
                // and stride.
                if (IntPtr.Size == 4)
                {
                    var t32 = MarshalValue32(qvArgs[i]);
                    Marshal.StructureToPtr(t32, new IntPtr(ptrArgsOut.ToInt64() + i * sizeof(QValue_t32)), false);
                }
                else
                {
                    var t64 = MarshalValue64(qvArgs[i]);
                    Marshal.StructureToPtr(t64, new IntPtr(ptrArgsOut.ToInt64() + i * sizeof(QValue_t64)), false);
                }
            }
        }

        /// <summary>
        /// Reads the packed array written by native code with the same bitness-dependent stride
        /// that MarshalArgs uses.
        /// </summary>
        protected unsafe QValue[] UnmarshalArgs(int nArgsIn, IntPtr ptrArgsIn, bool addRef=true)
        {
            var args = new QValue[nArgsIn];
            for (int i = 0; i < nArgsIn; ++i)
            {
                if (IntPtr.Size == 4)
                {
                    var t32 = (QValue_t32)Marshal.PtrToStructure(new IntPtr(ptrArgsIn.ToInt64() + i * sizeof(QValue_t32)),
                        typeof(QValue_t32));
                    args[i] = UnmarshalValue(t32);
                }
                else
                {
                    var t64 = (QValue_t64)Marshal.PtrToStructure(new IntPtr(ptrArgsIn.ToInt64() + i * sizeof(QValue_t64)),
                        typeof(QValue_t64));
                    args[i] = UnmarshalValue(t64);
                }
                // By default each unmarshalled value gets one extra reference, which the managed
                // side then owns. Callers passing false take the values without that reference.
                if (addRef)
                    CoreLibrary.Addref(args[i]);
            }

            return args;
        }

        
        // Value handling: maps objects to native pointers
		protected IntPtr CreateHandle(Object obj)
		{
            // An object that already has a handle gets the same handle back, and its external
            // count goes up by one. A handle therefore needs one Release per CreateHandle call.
            ObjectMetaInfo info;
            if (objectInfo.TryGetValue(obj, out info))
            {
                ++info.extRefCount;
                return info.handle;
            }

            // New handles are a fixed base plus a counter that is incremented first, so the first
            // handle is the base plus 1, and later handles keep increasing.
            var handle = new IntPtr(0x7F00000000000000L + (++objectCounter));
            objectLookup[handle] = obj;
            info = new ObjectMetaInfo(handle, 1);
            objectInfo[obj] = info;

            return handle;
		}

		/// <summary>
		/// Drops the handle from both maps whatever its external count. An unknown handle also
		/// yields true, and the object's own reference count is not touched.
		/// </summary>
		protected bool DeleteHandle(IntPtr handle)
		{
            Object obj;
			if (objectLookup.TryGetValue(handle, out obj))
			{
				objectLookup.Remove(handle);
                objectInfo.Remove(obj);
                return true;
            }
            return true;
		}

        protected bool RegisterInstance(IntPtr objPtr, IntPtr typeHandle, IntPtr outputHandle)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);
            // Only untyped object types can wrap a native object. Any other type stores an error
            // and returns false before anything is registered.
            if (typeInfo.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT)
            {
                SetLastError(new InvalidOperationException("RegisterObject: object must be untyped"));
                return false;
            }

            var no = new NativeObjectWrapper(host.ComputationEngine, objPtr, typeInfo);
            // The native pointer itself serves as the handle, so it bypasses the counter-based
            // handles. Registering the same pointer again replaces the earlier mapping.
            objectLookup[objPtr] = no;
            objectInfo[no] = new ObjectMetaInfo(objPtr, 1);
            // The handle written to outputHandle equals objPtr.
            Marshal.WriteIntPtr(outputHandle, objPtr);

            return true;
        }

		/// <summary>
		/// Unknown or already released handles throw InvalidOperationException. Callers that do the
		/// lookup outside their try block let this exception reach the caller rather than returning
		/// false.
		/// </summary>
		protected Object LookupHandle(IntPtr handle)
		{
            Object val;
            if (objectLookup.TryGetValue(handle, out val))
            {
                return val;
            }
            throw new InvalidOperationException("Quasar native host: the specified pointer has not yet been registered as an object");
        }

		/// <summary>
		/// Two counts are kept: the external count decides when the handle stops resolving, and
		/// objects that implement IRefCountable also get their own count raised.
		/// </summary>
		protected void AddRef(IntPtr handle)
		{
            var obj = LookupHandle(handle);
            var objInfo = objectInfo[obj];
            ++objInfo.extRefCount;
            var refCountable = obj as IRefCountable;
            if (refCountable == null)
                return;
            refCountable.Addref();
        }

        protected bool Release(IntPtr handle)
        {
            var obj = LookupHandle(handle);
            var objInfo = objectInfo[obj];
            // When the external count reaches zero the handle stops resolving. A later
            // CreateHandle for the same object then issues a new handle.
            if (--objInfo.extRefCount == 0)
            {
                objectLookup.Remove(handle);
                objectInfo.Remove(obj);
            }
            var refCountable = obj as IRefCountable;
            if (refCountable != null)
            {
                refCountable.Release();
            }
            return false; // deletion not supported by the host (the object might be managed by an intepreter unaware of ext-refcounts)
        }

        /// <summary>
        /// The cast throws InvalidCastException when the handle refers to an object of another
        /// type.
        /// </summary>
        protected T GetObjFromHandle<T>(IntPtr ptr)
		{
			return (T)LookupHandle(ptr);
		}

		/// <summary>
		/// ptr points to count native handles stored one after another, each pointer-sized.
		/// </summary>
		protected T[] GetObjsFromHandle<T>(IntPtr ptr, int count)
		{
			T[] t=new T[count];
			for (int i = 0; i < count; i++) {
				// Handle i is read at ptr + IntPtr.Size * i. On 64-bit, i = 3 reads the pointer at
				// byte offset 24.
				t[i] = GetObjFromHandle<T>(
           		    Marshal.ReadIntPtr(new IntPtr(ptr.ToInt64() + IntPtr.Size * i)));
			}
			return t;
		}

        protected static T StructFromByteArray<T>(byte[] data) where T : struct
        {
            // Pinning keeps the array at a fixed address while its bytes are read. data must hold
            // at least as many bytes as the marshalled size of T.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            var retval = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return retval;
        }

        protected static void StructToByteArray<T>(T val, byte[] data) where T : struct
        {
            // Same pinning as StructFromByteArray, in the other direction. The struct's marshalled
            // bytes overwrite the start of data, and false means no old contents of the
            // destination are freed first.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Marshal.StructureToPtr(val, handle.AddrOfPinnedObject(), false);
            handle.Free();
        }
    }
}
