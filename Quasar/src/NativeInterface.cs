/*
 * Exposes a Quasar host to native callers through opaque IntPtr handles. Objects made or found
 * here become handles through CreateHandle and are turned back with GetObjFromHandle. Values cross
 * the boundary through MarshalArgs, UnmarshalArgs, MarshalValue and UnmarshalValue. OpenDevice
 * must run first, because nearly every other method goes through the host it creates, and
 * CloseDevice drops that host and empties both object tables. Most entry points catch exceptions,
 * store them with SetLastError and return false, so the caller reads the reason through
 * GetLastError. Calls also flow the other way: CreateLambda wraps a native callback as a lambda
 * whose results land on the interpreter's evaluation stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar
{
	public partial class NativeInterface
	{
		/// <summary>
		/// Set by OpenDevice and reset to null by CloseDevice. OpenDevice refuses to run while it
		/// is non-null, so one instance holds at most one open host at a time.
		/// </summary>
		protected QuasarHost host;
		/// <summary>
		/// Maps a DataTypes code to a runtime value kind. It is filled in the constructor, and any
		/// index that is never assigned keeps the enum's zero value.
		/// </summary>
		protected QValue.Types[] types;
		protected bool dblScalar;
		/// <summary>
		/// Close frees this only when it is allocated, so Close works whether or not a handle was
		/// ever taken.
		/// </summary>
		protected GCHandle keepAlive;
		protected long objectCounter = 0;
		/// <summary>
		/// A single slot shared by every entry point. Each stored failure overwrites it and
		/// successful calls leave it as it is, so it only means something right after a call that
		/// returned false. CreateLambda's callback clears it before each native call.
		/// </summary>
		protected Exception lastError = null;

		protected QuasarContext ctx;
		protected bool hostInitialized = false;

		/// <summary>
		/// Both tables are emptied together in CloseDevice.
		/// </summary>
		protected Dictionary<IntPtr, object> objectLookup = new Dictionary<IntPtr, object>();
		/// <summary>
		/// Keyed with ReferenceComparer rather than the key type's default equality.
		/// </summary>
		protected Dictionary<object, ObjectMetaInfo> objectInfo = new Dictionary<object, ObjectMetaInfo>(new ReferenceComparer());

        public NativeInterface()
        {
            // The table has 32 slots, so every DataTypes code used as an index in GetType,
            // MethodCall and MethodCallDirect must be below 32, or the array access throws
            // IndexOutOfRangeException.
            types = new QValue.Types[32];
            types[(int)DataTypes.TYPE_SCALAR] = QValue.Types.QVT_SCALAR;
            types[(int)DataTypes.TYPE_COMPLEXSCALAR] = QValue.Types.QVT_COMPLEXSCALAR;
            // Vectors, matrices, cubes and higher-dimensional cubes all map to the same runtime kind. The
            // element type is taken from the object, not from this table.
            types[(int)DataTypes.TYPE_VEC] = QValue.Types.QVT_MATRIX;
            types[(int)DataTypes.TYPE_MAT] = QValue.Types.QVT_MATRIX;
            types[(int)DataTypes.TYPE_CUBE] = QValue.Types.QVT_MATRIX;
            types[(int)DataTypes.TYPE_NCUBE] = QValue.Types.QVT_MATRIX;
            // Complex vectors up to complex higher-dimensional cubes share one kind, the same way
            // as the real cases above.
            types[(int)DataTypes.TYPE_CVEC] = QValue.Types.QVT_COMPLEXMATRIX;
            types[(int)DataTypes.TYPE_CMAT] = QValue.Types.QVT_COMPLEXMATRIX;
            types[(int)DataTypes.TYPE_CCUBE] = QValue.Types.QVT_COMPLEXMATRIX;
            types[(int)DataTypes.TYPE_NCCUBE] = QValue.Types.QVT_COMPLEXMATRIX;
            types[(int)DataTypes.TYPE_TYPEINFO] = QValue.Types.QVT_TYPEINFO;
            types[(int)DataTypes.TYPE_LAMBDAEXPR] = QValue.Types.QVT_LAMBDAEXPRESSION;
            types[(int)DataTypes.TYPE_STRING] = QValue.Types.QVT_STRING;
            types[(int)DataTypes.TYPE_UNTYPEDOBJECT] = QValue.Types.QVT_UNTYPEDOBJECT;
            types[(int)DataTypes.TYPE_TYPEDOBJECT] = QValue.Types.QVT_TYPEDOBJECT;
        }

		/// <summary>
		/// Close this device instance.
		/// </summary>
		/// <returns>True, if the device closed successfully</returns>
		public virtual bool Close()
		{
			// CloseDevice runs first, so the object tables are cleared and the host is disposed
			// before the GCHandle is released. Close always reports true.
			CloseDevice();
            if (this.keepAlive.IsAllocated)
                this.keepAlive.Free();
            host?.Dispose();
			return true;
		}

	    private bool CloseDevice()
	    {
            // Both tables are cleared in the same step, so neither keeps entries the other has
            // dropped.
            objectInfo.Clear();
            objectLookup.Clear();

            host?.Dispose();
            // Resetting host to null is what lets a later OpenDevice succeed.
            host = null;

			return true;
		}

		private bool OpenDevice(string deviceId, ref RuntimeSettings runtimeSettings)
		{
			// A second open without a close is reported through SetLastError and false, and the
			// current host is left untouched.
			if (host != null)
			{
				SetLastError(new Exception("OpenDevice cannot be called when a device is already opened. Call CloseDevice() first."));
				return false;
			}

			try
			{
				// If QuasarHost.Create throws, host stays null, so the caller can try OpenDevice
				// again.
				host =
					(QuasarHost)
					QuasarHost.Create(deviceId, Convert.ToBoolean(runtimeSettings.loadCompiler),
					                  runtimeSettings.scalarType, runtimeSettings.enableConcurrentKernelExecution);
			}
			catch (Exception ex)
			{
				SetLastError(ex);
				return false;
			}

			// Only a caller whose structSize reaches past "flags" has sent the flags; a field
			// after them is read only when its flag is set. With a smaller structSize the
			// optional settings are never read and the engine keeps its own defaults.
			if (runtimeSettings.structSize >= Marshal.OffsetOf(typeof (RuntimeSettings), "enableExceptionOnNaN").ToInt32())
			{
			    // Each optional field is applied only when its own flag bit is set. For example,
			    // flags holding only EnableBoundsChecksSet change EnableBoundsChecks and leave the
			    // other nine settings at the engine's values.
			    var rtSettings = host.ComputationEngine.RuntimeSettings;

				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.MaxConcurrentKernelsSet))
					rtSettings.MaxConcurrentKernels = runtimeSettings.maxConcurrentKernels;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.CudaUnifiedMemoryModeSet))
					rtSettings.CUDAUnifiedMemoryMode = runtimeSettings.cudaUnifiedMemoryMode;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.GpuMemoryModelSet))
					rtSettings.GPUMemoryModel = runtimeSettings.gpuMemoryModel;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.KernelDynamicMemorySet))
					rtSettings.KernelDynamicMemory = runtimeSettings.kernelDynamicMemory;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.KernalDynamicMemoryMaxBlocksize))
					rtSettings.KernelDynamicMemoryMaxBlocksize = runtimeSettings.kernelDynamicMemoryMaxBlockSize;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.UseHw16bitFloatTexturesSet))
					rtSettings.UseHW16bitFloatTextures = runtimeSettings.useHw16bitFloatTextures;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.EnableBoundsChecksSet))
					rtSettings.EnableBoundsChecks = runtimeSettings.enableBoundsChecks;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.EnableOpenGL))
					rtSettings.EnableOpenGL = runtimeSettings.enableOpenGL;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.GLAntiAliasingModeSet))
					rtSettings.GLAntialiasingMode = runtimeSettings.glAntialiasingMode;
				if (runtimeSettings.flags.HasFlag(RuntimeSettingsFlags.EnableCudaPinnedHostMemory))
					rtSettings.EnableCUDAPinnedHostMemory = runtimeSettings.enableCudaPinnedHostMemory;
			}

			// Returns true once the host exists, whichever optional settings were applied.
			return true;
		}

		protected IntPtr ParseType(string typeName)
		{
			// Errors from host.ParseType are not caught here and reach the caller as exceptions.
			// The handle wraps whatever the host returns.
			return CreateHandle(host.ParseType(typeName));
		}

		protected IntPtr CreateNDMatrix(IntPtr elemTypePtr, IntPtr ndims, int numDims)
		{
			// ndims must point to at least numDims native ints. For numDims 3 the native array {4,
			// 5, 6} is copied and passed unchanged to CreateNCube along with the element type.
			var dims = new int[numDims];
			Marshal.Copy(ndims, dims, 0, numDims);

			var elemType = GetObjFromHandle<QTypeInfo>(elemTypePtr);

			var value = host.CreateNCube(elemType, dims);

		    // The handle wraps the inner value of the returned QValue, not the QValue itself.
		    return CreateHandle(value.value);
		}

	    protected IntPtr CreateString(IntPtr text, int length)
		{
	        // The pointer and length go to PtrToString, and the handle wraps the managed string it
	        // returns.
	        return CreateHandle(PtrToString(text, length));
		}

        protected IntPtr CreateObject(IntPtr typeHandle)
        {
            // typeHandle must resolve to a QTypeInfo. Exceptions from the lookup or from object
            // creation are not caught here.
            var type = GetObjFromHandle<QTypeInfo>(typeHandle);
            var value = host.CreateObject<object>(type);

            // Create handle for new object
            return CreateHandle(value);
        }

        /// <summary>
        /// Wraps a native callback as a Quasar lambda. When Quasar invokes it, the arguments are
        /// written into a temporary native buffer and the callback fills a second buffer with
        /// results. Those results are pushed onto the interpreter's evaluation stack rather than
        /// returned. closurePtr is passed back to the callback unchanged on every call.
        /// </summary>
        protected unsafe IntPtr CreateLambda(IntPtr functionTypeHandle, IntPtr closurePtr, LambdaDelegate value)
        {
            var fti = GetObjFromHandle<FunctionTypeInfo>(functionTypeHandle);

            // Create closure using interface delegate
            var qLambdaDelegate = new QLambdaDelegate(args =>
                {
                    // Marshal arguments
                    var argSize = IntPtr.Size == 4 ? sizeof(QValue_t32) : sizeof(QValue_t64);
                    // At least one output slot is allocated even for a function without outputs,
                    // so the callback always receives a valid output buffer.
                    var numOutArgs = Math.Max(1, fti.outArgTypes.Length);

                    // No input buffer is allocated for zero arguments. The finally block frees
                    // argsPtr only when arguments exist, which matches this.
                    var argsPtr = args.Length == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(argSize * args.Length);
                    var outPtr = Marshal.AllocHGlobal(argSize * numOutArgs);

                    bool variadicArg = fti.functionFlags.HasFlag(FunctionTypeFlags.VariadicArguments);

                    if (fti.inArgTypes.Length > 0)
                    {
                        // For a variadic function the count may fall short of the declared inputs
                        // by one or exceed them, so three declared inputs accept any count of two
                        // or more. Otherwise the count must match exactly. Functions with no
                        // declared inputs skip the check.
                        if (
                            (variadicArg && args.Length < fti.inArgTypes.Length - 1) ||
                            (!variadicArg && args.Length != fti.inArgTypes.Length))
                        {
                            throw new ArgumentException(
                                $"Invalid number of arguments for calling lambda expression of type ('{fti}'). Got: {args.Length}!");
                        }
                    }

                    // Arguments are written into the buffer before the call. When there are none,
                    // argsPtr is IntPtr.Zero.
                    MarshalArgs(argsPtr, args.Length, args);

                    try
                    {
                        // Call lambda expression at native side
                        SetLastError(null);
                        value(closurePtr, argsPtr, args.Length, outPtr, numOutArgs);
                        // On Unix a native failure does not come back as an exception. The callee
                        // only records it through the error interface, so a recorded error is
                        // turned into a throw here to reach the handlers below. lastError is
                        // reset before the call, so only an error from this call triggers this.
                        if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
                        {
                            if (GetLastError() != null) // Unmanaged SEH exception did not get thrown on Linux
                                throw new Exception(); // Throw something so that the catch clause gets triggered.
                        }
                        // Unmarshal return values
                        if (fti.outArgTypes.Length > 0)
                        {
                            // Reads back exactly as many values as the function declares as
                            // outputs. Two or more results are bundled into one QMultiVarRef, so
                            // the stack receives a single entry.
                            var ret = UnmarshalArgs(fti.outArgTypes.Length, outPtr, false);
                            host.Interpreter.Engine.EvaluationStack.Push(ret.Length == 1
                                                                             ? ret[0]
                                                                             : new QMultiVarRef(ret));
                        }
                        else
                        {
                            // A function without outputs still pushes QValue.Empty, so each
                            // successful call leaves exactly one value on the stack.
                            host.Interpreter.Engine.EvaluationStack.Push(QValue.Empty);
                        }
                    }
                    catch(SEHException ex)
                    {
                        // Rethrow the exception we received from the native side using the 
                        // error handling interface if it is a SEHException,
                        // which is only a fallback exception that is was thrown by
                        // the compiled CUDA/OpenCL kernel, for instance.
                        throw GetLastError() ?? ex;
                    }
                    catch
                    {
                        // The plain exception thrown after the native call on Unix lands here, not
                        // in the SEHException clause. Here it is replaced by an SEHException that
                        // carries the recorded error as its inner exception.
                        if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
                        {
                            // Unmanaged SEH exception did not get thrown on Linux, so fake one here.
                            throw new SEHException(GetLastError().Message, GetLastError());
                        }
                        else
                        {
                            // On other platforms any non-SEH exception is passed on to the caller.
                            // Nothing is pushed on the stack in that case.
                            throw;
                        }
                    }
                    finally
                    {
                        // Free input & output memory
                        if (args.Length > 0)
                            Marshal.FreeHGlobal(argsPtr);
                        // Once the try block is entered, the output buffer is freed on every path,
                        // because it is always allocated.
                        Marshal.FreeHGlobal(outPtr);
                    }
                });

            // functionTypeHandle must resolve to a FunctionTypeInfo. The handle wraps the lambda
            // that the host builds around the delegate.
            return CreateHandle((QLambdaExpression)host.CreateLambda(fti, qLambdaDelegate));
        }

        protected unsafe bool FunctionCall(string functionName, IntPtr ptrArgsIn, int nArgsIn, IntPtr ptrArgsOut, int nArgsOut)
        {
            try
            {
                // The native input array is unmarshalled with the third argument true, where
                // FunctionCallIndirect passes false. Every returned value is then marshalled into
                // ptrArgsOut. Any failure, unmarshalling included, is stored and reported as
                // false.
                var argsIn = UnmarshalArgs(nArgsIn, ptrArgsIn, true);

                QValue[] argsOut;
                host.FunctionCall(functionName, argsIn, out argsOut);

                MarshalArgs(ptrArgsOut, nArgsOut, argsOut);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        public void SetLastError(Exception ex)
        {
            // Accepts null, which CreateLambda's callback uses to clear the slot before a native
            // call.
            lastError = ex;
        }


		public Exception GetLastError()
		{
			// Returns the most recent stored failure, or null. Reading it does not clear it.
			return lastError;
		}


        protected bool FunctionCallIndirect(IntPtr functionHandle, IntPtr ptrArgsIn, int nArgsIn, IntPtr ptrArgsOut, int nArgsOut)
        {
            try
            {
                // functionHandle must resolve to a QLambdaExpression, such as one created by
                // CreateLambda.
                var function = GetObjFromHandle<QLambdaExpression>(functionHandle);
                var argsIn = UnmarshalArgs(nArgsIn, ptrArgsIn, false);

                QValue[] argsOut;
                host.FunctionCall(function, argsIn, out argsOut);

                // Unlike FunctionCall, an empty result leaves the output array untouched.
                if (argsOut.Length > 0)
                    MarshalArgs(ptrArgsOut, nArgsOut, argsOut);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            return true;
        }

        protected LockResults Lock(IntPtr handle, LockingModes lockingMode, MemResources memResource, out IntPtr pData)
        {
            var obj = GetObjFromHandle<IRefCountable>(handle);

            // On the managed or CPU side a native object wrapper already holds a native pointer,
            // which is returned directly without the host. Unlock skips these same objects, so
            // Lock and Unlock must be given the same memResource to stay paired.
            if (memResource == MemResources.MEMRESOURCE_MANAGED || memResource == MemResources.MEMRESOURCE_CPU)
            {
                NativeObjectWrapper wrapper = obj as NativeObjectWrapper;

                if (wrapper != null)
                {
                    pData = wrapper.nativePtr;
                    return LockResults.LOCKRESULT_OK;
                }
            }

            // All other objects go through the host, wrapped in a QVT_VOID value, and the host's
            // result decides the outcome.
            return host.Lock(new QValue(QValue.Types.QVT_VOID, obj), lockingMode, memResource, out pData);
        }

        protected void Unlock(IntPtr handle, LockingModes lockingMode, MemResources memResource)
        {
            var obj = GetObjFromHandle<IRefCountable>(handle);

            if (memResource == MemResources.MEMRESOURCE_MANAGED || memResource == MemResources.MEMRESOURCE_CPU)
            {
                NativeObjectWrapper wrapper = obj as NativeObjectWrapper; // Native object wrapper

                if (wrapper != null)
                {
                    // Do nothing if this is a CPU matrix. These do not need to be locked as mono gives
                    // us the memory directly.
                    return;
                }
            }

            // Releases the host lock taken in Lock for every object that did not take the wrapper
            // shortcut.
            host.Unlock(new QValue(QValue.Types.QVT_VOID, obj), lockingMode, memResource);
        }

        protected bool ReadVariable(string varName, IntPtr data)
        {
            QValue var;
            // When the host does not find the variable, false is returned and data is not written.
            if(host.ReadVariable(varName, out var))
            {
                MarshalValue(var, data);
                return true;
            }

            return false;
        }

        protected bool WriteVariable(string varName, IntPtr data)
        {
            // The value is unmarshalled before the host call, and the host's result is returned
            // unchanged.
            var var = UnmarshalValue(data);

            return host.WriteVariable(varName, var);
        }

        unsafe protected bool GetField(IntPtr ptr, string fieldName, IntPtr value)
        {
            IRefCountable obj = GetObjFromHandle<IRefCountable>(ptr);

            QValue resultValue;
            // The object is wrapped as a QVT_VOID value, as in Lock. value is written only when
            // the host reports that it found the field.
            if (host.GetField(new QValue(QValue.Types.QVT_VOID, obj), fieldName, out resultValue))
            {
                MarshalValue(resultValue, value);
                return true;
            }

            return false;
        }

        protected bool SetField(IntPtr ptr, string fieldName, IntPtr value)
        {
            var obj = GetObjFromHandle<IRefCountable>(ptr);
            // No try block here, so exceptions pass to the native caller instead of being stored.
            var fieldValue = UnmarshalValue(value);

            return host.SetField(new QValue(QValue.Types.QVT_VOID, obj), fieldName, fieldValue);
        }

		/// <summary>
		/// Load a source module into the host runtime
		/// </summary>
		/// <param name="moduleFileName">The path to the module file</param>
		/// <param name="errorMsg">Caught exception message, if the loading failed else, NULL.</param>
		/// <param name="data">A structure containing runtime flags.</param>
		/// <returns>True, if the module could be loaded.
		/// Note that even in case the function returned true, the error buffer passed can
		/// contain meaningful errors (like warnings).
		/// </returns>
		protected virtual bool LoadSourceModule(string moduleFileName, out string errorMsg, IntPtr data)
		{
			try
			{
				host.LoadSourceModule(moduleFileName);
			}
			catch (Exception ex)
			{
				// The message is reported through errorMsg only. Unlike the other two loaders,
				// this one does not store the exception with SetLastError.
				errorMsg = ex.Message;
				return false;
			}
			errorMsg = null;

			return true;
		}

        protected virtual bool LoadBinaryModule(string moduleFileName, out string errorMsg, IntPtr data)
        {
            try
            {
                host.LoadBinaryModule(moduleFileName);
            }
            catch (Exception ex)
            {
				errorMsg = ex.Message;
                // The failure is reported both through errorMsg and through the shared lastError
                // slot.
                SetLastError(ex);
                return false;
            }
            errorMsg = null;

            return true;
        }

		protected virtual bool LoadModuleFromSource(string moduleName, string sourceString, out string errorMsg, IntPtr data)
		{
			try
			{
                // Failure handling matches LoadBinaryModule: the message goes to errorMsg and the
                // exception to lastError.
                host.LoadModuleFromSource(moduleName, sourceString);
			}
			catch (Exception ex)
			{
				errorMsg = ex.Message;
				SetLastError(ex);
				return false;
			}
			errorMsg = null;

			return true;
		}

        protected IntPtr LookupFunction(string functionSignature)
        {
            var methodRef = host.LookupFunction(functionSignature);

            // The handle wraps the inner value of the lookup result, whereas LookupMethod wraps
            // its result directly.
            return CreateHandle(methodRef.value);
        }

        protected IntPtr GetType(IntPtr ptr, DataTypes dataType)
        {
            // The kind comes from the types table and the object from the handle. For TYPE_CMAT
            // the value is built as QVT_COMPLEXMATRIX, and the handle wraps the type that this
            // QValue reports.
            var value = new QValue { type = types[(int)dataType], value = GetObjFromHandle<object>(ptr) };

            return CreateHandle(value.Type);
        }

        protected IntPtr LookupMethod(IntPtr typeHandle, string functionSignature)
        {
            var typeInfo = GetObjFromHandle<QTypeInfo>(typeHandle);

            var methodRef = host.LookupMethod(typeInfo, functionSignature);

	        return CreateHandle(methodRef);
        }

        protected bool MethodCall(IntPtr methodHandle, IntPtr objHandle, DataTypes objType, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut)
        {
            // Handle resolution and argument unmarshalling happen before the try block, so
            // failures there pass to the caller as exceptions instead of returning false.
            var methodRef = GetObjFromHandle<MethodRef>(methodHandle);
            var args = UnmarshalArgs(nArgsIn, argsIn, true);
            var obj = new QValue(types[(int)objType], GetObjFromHandle<object>(objHandle));

	        QValue[] rets;
            try
            {
                // Call our method
                host.MethodCall(methodRef, obj, args, out rets);

                MarshalArgs(argsOut, nArgsOut, rets);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

	    private bool MethodCallDirect(string methodName, IntPtr objHandle, DataTypes objType, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut)
        {
            // The method key uses the name and an arity that counts the object as one extra
            // argument, so two native arguments give a key of arity 3.
            var methodRef = new MethodRef(new QFunctionKey(methodName, 1 + nArgsIn));
            var args = UnmarshalArgs(nArgsIn, argsIn, true);
            var obj = new QValue(types[(int)objType], GetObjFromHandle<object>(objHandle));

	        QValue[] rets;
            try
            {
                // Call our methods
                host.MethodCall(methodRef, obj, args, out rets);

                MarshalArgs(argsOut, nArgsOut, rets);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

		    return true;
        }

		protected virtual bool EnableProfiling(ProfilingModes profilingModes, string outputFileName)
		{
		    // Returns the host's own result. Exceptions are not caught here.
		    return host.EnableProfiling(profilingModes, outputFileName);
		}
       

        #region Compute Engine Interface
        protected IntPtr GetComputationEngine(IntPtr reserved)
        {
            // The handle wraps the host's computation engine, which the ComputationEngine_ methods
            // below take as enginePtr.
            return CreateHandle(host.ComputationEngine);
        }

        protected bool ComputationEngine_GetName(IntPtr enginePtr, IntPtr name, int maxChars)
        {
            var engineHandle = GetObjFromHandle<IComputationEngine>(enginePtr);
            // The name is encoded as UTF-16 with a trailing null, and at most 2 * maxChars bytes
            // are copied. A 3-character name needs 8 bytes, so with maxChars 3 only 6 bytes are
            // copied and the terminator is dropped. The buffer needs Name.Length + 1 characters to
            // receive it.
            var engineNameUnicode = Encoding.Unicode.GetBytes(engineHandle.Name + '\0'); // Add null-terminating character
            Marshal.Copy(engineNameUnicode, 0, name, Math.Min(engineNameUnicode.Length, 2 * maxChars));
            // Reports true even when the name was cut short.
            return true;
        }

        protected IntPtr ComputationEngine_GetEvaluationStack(IntPtr enginePtr, IntPtr reserved)
        {
            var engine = GetObjFromHandle<IComputationEngine>(enginePtr);

            // The engine's evaluation stack gets its own handle, as do the matrix factory, type
            // environment and reduction engine below.
            return CreateHandle(engine.EvaluationStack);
        }

        protected IntPtr ComputationEngine_GetMatrixFactory(IntPtr enginePtr)
        {
            var engine = GetObjFromHandle<IComputationEngine>(enginePtr);

            return CreateHandle(engine.MatrixFactory);
        }

        protected IntPtr ComputationEngine_GetTypeEnvironment(IntPtr enginePtr)
        {
            var engine = GetObjFromHandle<IComputationEngine>(enginePtr);

            return CreateHandle(engine.TypeEnvironment);
        }

        protected IntPtr ComputationEngine_GetRuntimeReductionEngine(IntPtr enginePtr)
        {
            var engine = GetObjFromHandle<IComputationEngine>(enginePtr);

            return CreateHandle(engine.RuntimeReductionEngine);
        }

        protected bool ComputationEngine_Process(IntPtr enginePtr, OperatorTypes op)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                // The operator runs on the engine's evaluation stack, the same as Stack_Process
                // given that stack's handle.
                engine.EvaluationStack.Process(op);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool ComputationEngine_ConstructMatrix(IntPtr enginePtr, int numRowsOrCols, int unusedFlags)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                engine.ConstructMatrix(numRowsOrCols);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool ComputationEngine_ConstructCellMatrix(IntPtr enginePtr, int length, int unusedFlags)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                engine.ConstructCellMatrix(length);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool ComputationEngine_FunctionCall(IntPtr enginePtr, string functionName, int numArgs, int unusedFlags)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                // No argument arrays cross the boundary here. Only the name and numArgs are passed
                // to the engine.
                engine.FunctionCall(functionName, numArgs);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool ComputationEngine_FunctionExists(IntPtr enginePtr, string functionName, int numArgs, int unusedFlags)
        {
            var engine = GetObjFromHandle<IComputationEngine>(enginePtr);

            // No try block, so any exception reaches the caller rather than turning into false.
            return engine.FunctionExists(functionName, numArgs);
        }

        protected bool ComputationEngine_ArrayGetAt(IntPtr enginePtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                // x is unmarshalled and passed with numIndices and the bounds mode. Nothing is
                // written back into x, unlike in Stack_Evaluate.
                var qx = UnmarshalValue(x);
                engine.ArrayGetAt(qx, numIndices, boundsMode);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool ComputationEngine_ArraySetAt(IntPtr enginePtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                var qx = UnmarshalValue(x);
                engine.ArraySetAt(qx, numIndices, boundsMode);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool ComputationEngine_Synchronize(IntPtr enginePtr, int unusedFlags)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                engine.Synchronize();
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

	    private bool ComputationEngine_SerialDo(IntPtr enginePtr, IntPtr qvDims, IntPtr qvFunc, int numArgs, IntPtr qvRetVal)
	    {
	        try
	        {
	            var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
	            var qDims = UnmarshalValue(qvDims);
	            var qFunc = UnmarshalValue(qvFunc);
                // Pops numArgs values from the engine's stack and builds the argument list as
                // dims, then the popped values in the order PopValue returns them, then the
                // function. For numArgs 2 that gives [dims, p0, p1, func]. The popped values are
                // already off the stack if the call then fails.
                var qArgs = engine.EvaluationStack.PopValue(numArgs);
	            var qRetVal = engine.SerialDo(CoreUtils.Append(CoreUtils.Prepend(qArgs, qDims), qFunc));
	            MarshalValue(qRetVal, qvRetVal);

	        }
	        catch (Exception ex)
	        {
	            SetLastError(ex);
	            return false;
	        }

	        return true;
	    }

        private bool ComputationEngine_ParallelDo(IntPtr enginePtr, IntPtr qvDims, IntPtr qvFunc, int numArgs, IntPtr qvRetVal)
        {
            try
            {
                var engine = GetObjFromHandle<IComputationEngine>(enginePtr);
                var qDims = UnmarshalValue(qvDims);
                var qFunc = UnmarshalValue(qvFunc);
                // Builds the same argument list as ComputationEngine_SerialDo and differs only in
                // calling ParallelDo. The result is marshalled into qvRetVal.
                var qArgs = engine.EvaluationStack.PopValue(numArgs);
                var qRetVal = engine.ParallelDo(CoreUtils.Append(CoreUtils.Prepend(qArgs, qDims), qFunc));
                MarshalValue(qRetVal, qvRetVal);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }


        #endregion

        protected bool Stack_PushMultiple(IntPtr stackPtr, IntPtr x, int cnt)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                // Unmarshals cnt values from x and pushes the whole array in one call.
                var qx = UnmarshalArgs(cnt, x, true);
                stackHandle.Push(qx);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_PopMultiple(IntPtr stackPtr, IntPtr x, int cnt)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                // Pops cnt values and writes them into x, which must have room for cnt entries.
                var vals = stackHandle.PopValue(cnt);
                MarshalArgs(x, cnt, vals);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_PopContext(IntPtr stackPtr)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                stackHandle.PopContext();
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_PushContext(IntPtr stackPtr)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                // As with the other Stack_ methods, a failure is stored with SetLastError and
                // reported as false.
                stackHandle.PushContext();
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_Clear(IntPtr stackPtr)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                stackHandle.Clear();
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_Process(IntPtr stackPtr, OperatorTypes op)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                stackHandle.Process(op);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_FunctionCall(IntPtr stackPtr, string functionName, int numArgs, int unusedFlags)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                // Same as ComputationEngine_FunctionCall, but the stack is addressed by its own
                // handle.
                stackHandle.FunctionCall(functionName, numArgs);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_ArrayGetAt(IntPtr stackPtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                var qx = UnmarshalValue(x);

                stackHandle.ArrayGetAt(qx, numIndices, boundsMode);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_ArraySetAt(IntPtr stackPtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                var qx = UnmarshalValue(x);

                stackHandle.ArraySetAt(qx, numIndices, boundsMode);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected bool Stack_Evaluate(IntPtr stackPtr, IntPtr x)
        {
            try
            {
                var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

                var qx = UnmarshalValue(x);

                // x is both input and output: the evaluated value overwrites the one that was read
                // from the same native memory.
                qx = stackHandle.Evaluate(qx);

                MarshalValue(qx, x);
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }

            return true;
        }

        protected int Stack_GetCount(IntPtr stackPtr)
        {
            var stackHandle = GetObjFromHandle<IEvaluationStack>(stackPtr);

            // No try block, so a failure here is raised to the caller instead of being stored.
            return stackHandle.Count;
        }
    }
}
