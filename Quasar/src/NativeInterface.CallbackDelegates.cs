using System;
using System.Runtime.InteropServices;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar
{
	public partial class NativeInterface 
	{   
		#region Callback delegate definitions
		/// <summary>
		/// All callbacks use Cdecl, so the caller cleans the stack. The native declarations must
		/// use the same convention, or the stack is left unbalanced after each call.
		/// </summary>
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CloseDelegate(bool interactive);
#endif
		/// <summary>
		/// A bool return without MarshalAs is marshaled as a 4-byte Win32 BOOL. The native side
		/// must return a 4-byte int, where zero means false and anything else means true.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool FunctionExistsDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionName);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool FunctionCallDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionName, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool FunctionCallIndirectDelegate(IntPtr functionHandle, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate IntPtr ParseTypeDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool DeleteDelegate(IntPtr handle);
        /// <summary>
        /// arrayValCpu is passed as a pointer to the first element of the managed array. It stays
        /// valid only for the length of the call, so native code must copy the data and not keep
        /// the pointer.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateNDMatrixDelegate(IntPtr qv, MemResources memResource, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeName, Int64 nDims, IntPtr dims, double[] arrayValCpu);
#endif
        /// <summary>
        /// Unlike most callbacks, this one uses the standard ANSI string marshaling, and nBytes
        /// carries the length alongside it.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateStringDelegate(IntPtr  qv, [MarshalAs(UnmanagedType.LPStr)]string str, int nBytes);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateObjectDelegate(IntPtr qv, IntPtr objHandle, DataTypes dataType);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateLambdaDelegate(IntPtr lambdaClosureHandle, IntPtr lambdaStatic, IntPtr typeHandle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool AddRefDelegate(IntPtr  handle);
#endif
        /// <summary>
        /// LambdaDelegate returns void, so a failure can't be reported through the return value,
        /// unlike the bool-returning callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate void LambdaDelegate(IntPtr closurePtr, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
        /// <summary>
        /// ivec3 values are passed by value, so the managed ivec3 layout must match the native
        /// three-int structure exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool KernelLambdaDelegate(IntPtr closurePtr, IntPtr argsIn, int numInArgs, IntPtr argsout, int numOutArgs, ivec3 grid_dim, ivec3 block_dim, int nThreads, int deviceId, IntPtr executionStream);
        /// <summary>
        /// This is the same as KernelLambdaDelegate with an extra data_dim placed between block_dim
        /// and nThreads. Argument order is positional, so the two signatures can't be used in place
        /// of each other.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool PrimeKernelLambdaDelegate(IntPtr closurePtr, IntPtr argsIn, int numInArgs, IntPtr argsout, int numOutArgs, ivec3 grid_dim, ivec3 block_dim, ivec3 data_dim, int nThreads, int deviceId, IntPtr executionStream);
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ReleaseDelegate(IntPtr handle);
#endif
        /// <summary>
        /// pData is filled in by the callee, and the LockResults value tells whether the lock
        /// succeeded.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate LockResults LockDelegate(IntPtr handle, LockingModes lockingMode, MemResources memResource, out IntPtr pData);
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool UnlockDelegate(IntPtr handle, IntPtr data);
#endif
        /// <summary>
        /// argv is a single ANSI string, not an array of strings, even though argc is passed with
        /// it.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RunAppDelegate(int argc, [MarshalAs(UnmanagedType.LPStr)]string argv, IntPtr quasarInterface);
#endif
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void DoEventsDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool DynamicCallDelegate(IntPtr objPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string methodName, IntPtr inArgs, int nInArgs, IntPtr outArg, int nOutArgs);
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ReadVariableDelegate(IntPtr context, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string variableName, ref IntPtr variableValue, ref int flags);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool WriteVariableDelegate(IntPtr context, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string variableName, IntPtr value, int flags);
#endif
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetFieldDelegate(IntPtr obj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string fieldName, IntPtr value);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetFieldDelegate(IntPtr obj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string fieldName, IntPtr value);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateTypeDelegate(ref IntPtr typeHandle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeName);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool AddFieldDelegate(IntPtr typeHandle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeName, IntPtr newFieldType);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool AddParameterDelegate(IntPtr typeHandle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeName, IntPtr newParamType);
#endif
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool FinalizeTypeDelegate(IntPtr typeHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool LoadSourceModuleDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]out string errorMsg, IntPtr reserved);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool LoadBinaryModuleDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] out string errorMsg, IntPtr reserved);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool LoadModuleFromSourceDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string sourceString,
		[MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]out string errorMsg, IntPtr reserved);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool LoadFunctionDelegate(IntPtr qValue, IntPtr closureArgs, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionSignature, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string funcName, int flags, PlatformTargets platformTargets, ref LoadFunctionParams @params);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr LookupFunctionDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionSignature);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr GetTypeDelegate(IntPtr obj, DataTypes dataType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr LookupMethodDelegate(IntPtr typeHandle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionSignature);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool MethodCallDelegate(IntPtr methodHandle, IntPtr objHandle, DataTypes objType, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool MethodCallDirectDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string methodName, IntPtr objHandle, DataTypes objType, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnableProfilingDelegate(ProfilingModes profilingModes, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string outputFileName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr GetComputationEngineDelegate(IntPtr reserved);
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr ComputationEngine_GetNameDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr ComputationEngine_GetEvaluationStackDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr ComputationEngine_GetMatrixFactoryDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr ComputationEngine_GetTypeEnvironmentDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr ComputationEngine_GetRuntimeReductionEngineDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_ProcessDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string stmt, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_ConstructMatrixDelegate(IntPtr handle, QValue_t64[] qValues, long nValues, 
		IntPtr outputMatrix_qValue_t64);
#endif
        /// <summary>
        /// The cell-matrix variant takes a raw pointer to the values instead of a managed array.
        /// The caller owns that memory and its layout.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_ConstructCellMatrixDelegate(IntPtr handle, IntPtr qValues, long nValues, IntPtr outputMatrix_qValue_t32);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_FunctionCallDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionName, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_FunctionExistsDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string functionName);
#endif
        /// <summary>
        /// Positions are one-based, so the first element is at 1 and an array of n elements is read
        /// at 1 to n.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_ArrayGetAtDelegate(IntPtr handle, IntPtr arrayIn, Int64 posOneBased, IntPtr valOut);
#endif
        /// <summary>
        /// The position here is passed by pointer rather than as an Int64, unlike ArrayGetAt.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_ArraySetAtDelegate(IntPtr handle, IntPtr arrayIn, IntPtr posOneBased, IntPtr val);
#endif
        /// <summary>
        /// ParallelDo and SerialDo share an identical signature. Only the callback chosen decides
        /// whether iterations run in parallel.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_ParallelDoDelegate(IntPtr handle, Int64 nIterations, IntPtr context, IntPtr isContinue, IntPtr body, AllocationFlags flags, IntPtr factory);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_SerialDoDelegate(IntPtr handle, Int64 nIterations, IntPtr context, IntPtr isContinue, IntPtr body, AllocationFlags flags, IntPtr factory);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ComputationEngine_SynchronizeDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PushMultipleDelegate(IntPtr handle, IntPtr qValues, Int64 nCount);
#endif
        /// <summary>
        /// The buffer behind qValues must have room for nCount values. nPopped returns how many
        /// were actually written.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PopMultipleDelegate(IntPtr handle, [Out]IntPtr qValues, Int64 nCount, ref Int64 nPopped);
#endif
        /// <summary>
        /// nStep is a 64-bit count, which matches the Int64 counts used by the other stack calls.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ClearDelegate(IntPtr handle, Int64 nStep);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PushContextDelegate(IntPtr handle, IntPtr qContext);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PopContextDelegate(IntPtr handle, [Out]IntPtr qContext);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ProcessDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string str);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_FunctionCallDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string funcName, Int64 nInArgs, Int64 nOutArgs);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ArrayGetAtDelegate(IntPtr handle, Int64 nPos);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool Stack_ArraySetAtDelegate(IntPtr handle);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_EvaluateDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string stmt);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate Int64 Stack_GetCountDelegate(IntPtr handle);
#endif
        /// <summary>
        /// dims points to nDims dimension values, and elemBytes gives the size of one element in
        /// the elems buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool MatrixFactory_NewDelegate(IntPtr factory, IntPtr y, AllocationFlags flags, IntPtr elems, Int64 elemBytes, IntPtr elemType, int nDims, IntPtr dims);
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr TypeEnvironment_GetScalarTypeDelegate(IntPtr typeEnvHandle, ScalarTypes scalarTypes);
#endif
        /// <summary>
        /// Four dispatch closures are passed by value as full 40-byte QValue_t64 records, so each
        /// must match that layout exactly.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_AddDelegate(IntPtr handle, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeSpec,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string dispatchSpec,
        QValue_t64 qvDispatchClosureWithObjectsLhsFwd,
        QValue_t64 qvDispatchClosureWithObjectsLhsFwdFirstArgBwd,
        QValue_t64	qvDispatchClosureWithObjectsLhsBwd,
        QValue_t64	qvDispatchClosureWithObjectsLhsBwdFirstArgFwd,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string callConvention,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string module,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string entry,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string argModule,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string argEntry,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string ctxModule,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string ctxEntry,
        int ctxSize,
        ComputationTargets target);
#endif
        
        // type spec: 	a type signature
		// dispatch spec: 	a type matching specification
		// opDispatch	function pointer to the implementaiton of the operator implementing the dispatch
		// opCallConvention	function pointer to a call convention C (usually)
		// opModule	the name of the dll / dylib containing the operator
		// opEntry	the name of the the entry method to call the operator
		// opArgsModule	the name of the dll / dylib containing the strucutre type where operator arguments are passed
		// opArgsEntry	the name of the structure type for passing arguments to the operator
		// opCtxModule 	the name of the dll / dylib having the structure to invoke the call convention in the compute engine
		// opCtxEntry	the name of the structure to be forwarded as a parameter to the call convention
		// opCtxSize	the size of the context structure
		// target		the compute target the operator is compiled for : seelct_target(CPU, CUDA, OpenCL)
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_Add_v2_Delegate(IntPtr handle,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeSpec,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string dispatchSpec,
		                                                               QValue_t64 opDispatch,
		                                                               QValue_t64 opCallConvention,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string opModule,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string opEntry,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string opArgsModule,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string opArgsEntry,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string opCtxModule,
		                                                               [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string opCtxEntry,
		                                                               int opCtxSize,
		                                                               ComputationTargets target);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_RemoveDelegate(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeSpec, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string dispatchSpec);
#endif
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool QueryPropertyDelegate(HostProperties prop, int param, IntPtr dst, IntPtr nBytes);
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool UnloadModuleDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string moduleName);
#endif
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetNDimsDelegate(IntPtr matrixHandle, IntPtr dims, ref int nDimsWritten);
        /// <summary>
        /// Each text result comes back as a native pointer plus a length. The caller converts it
        /// using that length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetLastErrorDelegate(out IntPtr source, out int sourceLen, out IntPtr IntPtr, out int errorMessageLen, out IntPtr stackTrace, out int stackTraceLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetStringDelegate(IntPtr strHandle, out IntPtr strVal, out int strLength);
        /// <summary>
        /// The five module hooks are raw function pointers, so any managed delegates behind them
        /// must stay alive while the module is registered.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RegisterModuleDelegate(IntPtr context, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string moduleName,
        IntPtr module_init,
        IntPtr module_global_deinit,
        IntPtr module_global_init,
        IntPtr module_local_init,
        IntPtr module_local_deinit);
#endif
        /// <summary>
        /// strVal and strLength are filled in by reference, and width is passed as a pointer-sized
        /// value.
        /// </summary>
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeGetStringDelegate(IntPtr type, ref IntPtr strVal, ref int strLength, IntPtr width);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeGetInfoDelegate(IntPtr type, ref TypeInfo typeInfo);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeIsStaticDelegate(IntPtr type, ref bool isStatic);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr TypeGetElementTypeAtPositionDelegate(IntPtr type, int position);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeCompareToSpecificationDelegate(IntPtr type, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeSpec, ref bool isMatch);
#endif
#if QUASAR_NATIVEINTERFACE_V6
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateNamedParamDelegate(IntPtr qvName, IntPtr qvValue, IntPtr outVal);
#endif
		/// <summary>
		/// The three fixed 512-byte buffers are copied out inline, but computationDevices stays a
		/// native pointer that marshaling does not follow.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetMachineInfoDelegate(out MachineInfo machineInfo);
		/// <summary>
		/// The structure is passed back by reference, so the same values that were filled in are
		/// handed back to be freed.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool FreeMachineInfoDelegate(ref MachineInfo machineInfo);
		/// <summary>
		/// runtimeSettings is passed in by reference and is not copied back.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool OpenDeviceDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string deviceId, [In]ref RuntimeSettings runtimeSettings);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CloseDeviceDelegate(int deviceId);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateGenericDelegate(IntPtr y, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string typeSpec);
#endif
		/// <summary>
		/// The dispose delegate becomes a native function pointer. It must stay referenced in
		/// managed code until native code has called it, or the pointer is left dangling.
		/// </summary>
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool AddLambdaDestroyCallbackDelegate(IntPtr closurePtr, LambdaDelegate disposeDelegate);
#endif
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool DisposeClosureDelegate(IntPtr closurePtr, LambdaDelegate disposeDelegate);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool AddFieldWithOffsetDelegate(IntPtr typeHandle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string fieldName, IntPtr fieldType, int offset);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool AddPropertyDelegate(IntPtr typeHandle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string propertyName, IntPtr propertyType, IntPtr fnGet, IntPtr fnSet);
#endif
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool InheritTypeDelegate(IntPtr objType, IntPtr baseType);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetConstructorDelegate(IntPtr objType, IntPtr closurePtr, IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeInstantiateTypeDelegate(IntPtr typeExpression, IntPtr types, int numTypes, out IntPtr instantiatedType);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr TypeGetElementTypeDelegate(IntPtr type);
#endif
		/// <summary>
		/// identifier has no MarshalAs, so it uses the default string marshaling, unlike the
		/// StringMarshaler parameters around it.
		/// </summary>
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateTypeClassDelegate(string identifier, out IntPtr classType);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreatePointerTypeDelegate(IntPtr baseType, out IntPtr pointerType);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateFunctionTypeDelegate(IntPtr paramTypesQEnvs, int nParamTypes, IntPtr returnTypesQEnvs, int nReturns, out IntPtr outFunctionType);
#endif
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool CreateTypeParameterDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string paramName, IntPtr paramType, IntPtr retVal);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Type_GetClassInfoDelegate(IntPtr type, out ClassInfo classInfo);
#endif
		/// <summary>
		/// The enumeration callback is turned into a function pointer that is valid only while the
		/// delegate is alive. Keep it referenced for the whole enumeration.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnumRegisteredTypesDelegate(EnumRegisteredTypesCallback enumRegisteredTypesCallback, IntPtr userData);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumFieldsDelegate(IntPtr qvObj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string fieldName, EnumFieldsCallback callback, IntPtr userData);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumFunctionsDelegate(IntPtr qvObj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string fieldName, EnumFieldsCallback callback, IntPtr userData);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumMethodsDelegate(IntPtr qvObj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string fieldName, EnumFieldsCallback callback, IntPtr userData);
#endif
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetMemResourceForDeviceDelegate(out MemResources result, int deviceIndex);
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetupKernelFunctionDelegate();
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetupDeviceFunctionDelegate();
#endif
		/// <summary>
		/// paramsSize is pointer-sized, so it widens with the process like size_t.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool LaunchKernelDelegate(IntPtr qvKernel, IntPtr @params, IntPtr paramsSize, IntPtr closurePtr, 
		IntPtr args, ivec3 grid_dim, ivec3 block_dim,
		 int flags, int deviceId, IntPtr executionStream);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool IsKernelInitializedDelegate(IntPtr qvKernel);
		/// <summary>
		/// ptr receives the data address for the given memory resource.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetDataPtrDelegate(IntPtr qv, MemResources memResource, out IntPtr ptr);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetLambdaFunctionPtrDelegate(IntPtr qv, int deviceIndex, IntPtr pPtr, IntPtr pClosure);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnumFieldsCallback(IntPtr qvObj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string fieldName, IntPtr fieldType, IntPtr userData);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnumRegisteredTypesCallback(IntPtr typeHandle, IntPtr userData);
		/// <summary>
		/// fileContents is a raw pointer and fileSize is its length in bytes as an unsigned 64-bit
		/// value. The memory must stay valid for the whole call.
		/// </summary>
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected unsafe delegate IntPtr RegisterModuleFromDataDelegate(IntPtr context,
		                                                         [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string sourceFileName,
		                                                         void* fileContents,
		                                                         UInt64 fileSize);
#endif
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RegisterInstanceDelegate(IntPtr qvType, IntPtr @host);
#endif

		/// <summary>
		/// dims is a caller-provided buffer. nDims reports how many entries were written, so the
		/// buffer must be large enough for the highest rank expected.
		/// </summary>
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate IntPtr UnmarshalPointerDelegate(IntPtr qvObj, out long rowBytes, out int nDims, long* dims);
#endif
		/// <summary>
		/// These two delegates are public, unlike the rest, so code outside the class can call
		/// through them.
		/// </summary>
#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate IntPtr UnmarshalTypedObjectDelegate(IntPtr qvObj, out IntPtr obj);
#endif


		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnumFieldsDelegate(IntPtr qvObj, EnumFieldsCallback enumFieldsCallback, IntPtr userData);


#if QUASAR_NATIVEINTERFACE_V6
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeSetDynamicDispatcher(IntPtr qvType, IntPtr closurePtr,
					IntPtr argsIn, int nArgsIn, IntPtr argsOut, int nArgsOut);
#endif


		/// <summary>
		/// The name comes back as a native pointer plus a length. freeString takes such a pointer,
		/// which suggests the two are used together.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ParseNamedParamDelegate(IntPtr qvNamedParam, out IntPtr strVal, out int strLength, IntPtr qvValue);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void FreeStringDelegate(IntPtr ptrStrVal);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnumVariableCallback(IntPtr context, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")]string variableName, IntPtr variableValue, int flags, IntPtr userData);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool EnumVariablesDelegate(EnumVariableCallback callback, IntPtr userData);

		/// <summary>
		/// size and alignment are passed as pointers the callee writes through, so both must point
		/// to writable memory.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool GetRawSizeOfTypeDelegate(IntPtr typeHandle, MemResources memResource, IntPtr size, IntPtr alignment);
		#endregion


		/// <summary>
		/// Sequential layout with three inline 512-byte buffers ahead of the nested info structs,
		/// so the native order must match field for field.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		public struct MachineInfo
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] hostName;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] domainName;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] ipAddress;
			public CPUInfo cpu;
			public CUDAInfo cuda;
			public OpenCLInfo opencl;
			/// <summary>
			/// numComputationDevices gives the number of entries behind computationDevices, and
			/// that pointer is read manually.
			/// </summary>
			public int numComputationDevices;
			public IntPtr computationDevices;
		};

		/// <summary>
		/// Without a StructLayout attribute, a C# struct still defaults to sequential layout. The
		/// order here therefore still sets the native layout.
		/// </summary>
		public struct OpenCLInfo 
		{
			public int numPlatforms;
			/// <summary>
			/// platforms points to numPlatforms native OpenCLPlatformInfo records, which are read
			/// one at a time from this pointer.
			/// </summary>
			public IntPtr platforms;// OpenCLPlatformInfo
			/// <summary>
			/// installed is a single byte, matching a one-byte native flag rather than a 4-byte
			/// BOOL.
			/// </summary>
			public byte installed;
		};

		/// <summary>
		/// Three inline 512-byte buffers make each platform record 1536 bytes long, which sets the
		/// stride when stepping through the platforms pointer.
		/// </summary>
		public struct OpenCLPlatformInfo
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] name;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] vendor;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] version;
		};

		/// <summary>
		/// These numeric values are shared with the native side and must not be renumbered.
		/// </summary>
		protected enum HostProperties {
			OPENCL_CURRENT_CONTEXT = 0x1000,
			OPENCL_COMMANDQUEUE    = 0x1001
		};

		/// <summary>
		/// Explicit layout pins this record to exactly 40 bytes so an array of them has the same
		/// stride as the native 64-bit value record. Any field move or size change breaks every
		/// call that passes arrays of values.
		/// </summary>
		[StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 40)]
		protected struct QValue_t64
		{
			/// <summary>
			/// dataType and elemType each take 4 bytes at offsets 0 and 4, so DataTypes must stay a
			/// 4-byte enum for the rest of the layout to line up.
			/// </summary>
			[FieldOffset(0)]
			public DataTypes dataType;
			[FieldOffset(4)]
			public DataTypes elemType;
			/// <summary>
			/// privateObj is pointer-sized and placed at 8, which suits a 64-bit process where it
			/// fills bytes 8 to 15.
			/// </summary>
			[FieldOffset(8)]
			public IntPtr privateObj;
			
			/// <summary>
			/// fltVal, dblVal, intVal, the two complex forms and dataPtr all start at offset 16 and
			/// overlap. dataType says which one holds the value; reading another gives the raw
			/// bytes of the stored one.
			/// </summary>
			[FieldOffset(16)]
			public float fltVal;
			[FieldOffset(16)]
			public double dblVal;
			[FieldOffset(16)]
			public int intVal;
			[FieldOffset(16)]
			public Quasar.Computations.Math.Complex dblCplxVal;
			[FieldOffset(16)]
			public Quasar.Computations.Math.FltComplex fltCplxVal;
			[FieldOffset(16)]
			public IntPtr dataPtr;
			
			/// <summary>
			/// dim1 to dim3 follow the 8-byte slot at 16 and end at byte 36, inside the fixed
			/// 40-byte size. A member wider than 8 bytes at offset 16 overlaps the dims.
			/// </summary>
			[FieldOffset(24)]
			public int dim1;
			[FieldOffset(28)]
			public int dim2;
			[FieldOffset(32)]
			public int dim3;
		}

		/// <summary>
		/// This is the 32-byte counterpart of QValue_t64, with every offset shifted for a 4-byte
		/// privateObj. The offsets are fixed here and do not follow the size of IntPtr in the
		/// running process.
		/// </summary>
		[StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 32)]
        protected struct QValue_t32
		{
			[FieldOffset(0)]
			public DataTypes dataType;
			[FieldOffset(4)]
			public DataTypes elemType;
			
			[FieldOffset(8)]
			public IntPtr privateObj;
			/// <summary>
			/// As in the 64-bit record, all scalar, complex and pointer members share one offset,
			/// and dataType decides which is meaningful.
			/// </summary>
			[FieldOffset(12)]
			public float fltVal;
			[FieldOffset(12)]
			public double dblVal;
			[FieldOffset(12)]
			public int intVal;
			[FieldOffset(12)]
			public Quasar.Computations.Math.Complex dblCplxVal;
			[FieldOffset(12)]
			public Quasar.Computations.Math.FltComplex fltCplxVal;
			[FieldOffset(12)]
			public IntPtr dataPtr;
			
			[FieldOffset(20)]
			public int dim1;
			[FieldOffset(24)]
			public int dim2;
			[FieldOffset(28)]
			public int dim3;
		}
        /// <summary>
        /// Sequential layout means the order of the fields below is the native order. Inserting,
        /// removing or reordering a member shifts every later field and makes the native side call
        /// the wrong function.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        protected struct QuasarContext
		{
			/// <summary>
			/// The byte arrays are marshaled as fixed inline buffers of exactly SizeConst bytes. A
			/// managed array of another length fails to marshal, so allocate it at that size.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] deviceName;
			public ScalarTypes scalarType;
			/// <summary>
			/// errorMsg is a fixed 3568-byte buffer in the structure, not a pointer. Its size is
			/// part of the layout and can't change on one side only.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3568)]
			public byte[] errorMsg;
			/// <summary>
			/// hostPtr and structSize are 64-bit on every platform, so their size does not follow
			/// the process bitness.
			/// </summary>
			public Int64 hostPtr;
			public Int64 structSize;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] runtimeName;
			/// <summary>
			/// Each delegate field is marshaled as a native function pointer. The delegate objects
			/// must stay referenced from managed code for as long as native code may call them, or
			/// the garbage collector can reclaim them and leave dangling pointers.
			/// </summary>
			public FunctionExistsDelegate functionExists;
			public FunctionCallDelegate functionCall;
            public FunctionCallIndirectDelegate functionCallIndirect; 
            public CloseDelegate close;
            public ParseTypeDelegate parseType;
			public DeleteDelegate delete;
			public CreateNDMatrixDelegate createNDMatrix;
			public CreateStringDelegate createString;
			public CreateObjectDelegate createObject;
			public CreateLambdaDelegate createLambda;
			public AddRefDelegate addRef;
			public ReleaseDelegate release;
			public LockDelegate @lock;
			public UnlockDelegate unlock;
			public RunAppDelegate runApp;
			public DoEventsDelegate doEvents;
			public ReadVariableDelegate readVariable;
			public WriteVariableDelegate writeVariable;
			public GetFieldDelegate getField;
			public SetFieldDelegate setField;
			public CreateTypeDelegate createType;
			public AddFieldDelegate addField;
			public AddParameterDelegate addParameter;
			public FinalizeTypeDelegate finalizeType;
			public LoadSourceModuleDelegate loadSourceModule;
			public LoadBinaryModuleDelegate loadBinaryModule;
			/// <summary>
			/// This member is named after its type, unlike its neighbours. Only its position
			/// matters to the native side.
			/// </summary>
			public LoadModuleFromSourceDelegate LoadModuleFromSourceDelegate;
			public LookupFunctionDelegate lookupFunction;
			public GetTypeDelegate getType;
			public LookupMethodDelegate lookupMethod;
			public MethodCallDelegate methodCall;
			public EnableProfilingDelegate enableProfiling;
			public GetComputationEngineDelegate getComputationEngine;
			public ComputationEngine_GetNameDelegate computationEngine_GetName;
			public ComputationEngine_GetEvaluationStackDelegate computationEngine_GetEvaluationStack;
			public ComputationEngine_GetMatrixFactoryDelegate computationEngine_GetMatrixFactory;
			public ComputationEngine_GetTypeEnvironmentDelegate computationEngine_GetTypeEnvironment;
			public ComputationEngine_GetRuntimeReductionEngineDelegate computationEngine_GetRuntimeReductionEngine;
			public ComputationEngine_ProcessDelegate computationEngine_Process;
			public ComputationEngine_ConstructMatrixDelegate computationEngine_ConstructMatrix;
			public ComputationEngine_ConstructCellMatrixDelegate computationEngine_ConstructCellMatrix;
			public ComputationEngine_FunctionCallDelegate computationEngine_FunctionCall;
			public ComputationEngine_FunctionExistsDelegate computationEngine_FunctionExists;
			public ComputationEngine_ArrayGetAtDelegate computationEngine_ArrayGetAt;
			public ComputationEngine_ArraySetAtDelegate computationEngine_ArraySetAt;	
			public ComputationEngine_SynchronizeDelegate computationEngine_Synchronize;
			public Stack_PushMultipleDelegate stack_PushMultiple;
			public Stack_PopMultipleDelegate stack_PopMultiple;
			public Stack_ClearDelegate stack_Clear;
			public Stack_PushContextDelegate stack_PushContext;
			public Stack_PopContextDelegate stack_PopContext;
			public Stack_ProcessDelegate stack_Process	;
			public Stack_FunctionCallDelegate stack_FunctionCall;
			public Stack_ArrayGetAtDelegate stack_ArrayGetAt;
			public Stack_ArraySetAtDelegate stack_ArraySetAt;
			public Stack_EvaluateDelegate stack_Evaluate;
			public Stack_GetCountDelegate stack_GetCount;
			public MatrixFactory_NewDelegate matrixFactory_New;
			public TypeEnvironment_GetScalarTypeDelegate typeEnvironment_GetScalarType;
			/// <summary>
			/// The original Add and the later Add_V2 entry both remain in the table. Add_V2 is far
			/// down because new entries are appended after existing ones, which keeps older offsets
			/// unchanged.
			/// </summary>
			public RuntimeReductionEngine_AddDelegate runtimeReductionEngine_Add;
			public RuntimeReductionEngine_RemoveDelegate runtimeReductionEngine_Remove;
			public QueryPropertyDelegate queryProperty;
			public UnloadModuleDelegate unloadModule;
			public ComputationEngine_ParallelDoDelegate computationEngine_parallelDo;
			public ComputationEngine_SerialDoDelegate computationEngine_serialDo;
			public GetNDimsDelegate getNDims;
			public GetLastErrorDelegate getLastError;
			public GetStringDelegate getString;
			public RegisterModuleDelegate registerModule;
			public LoadFunctionDelegate loadFunction;
			public TypeGetStringDelegate typeGetString;
			public TypeGetInfoDelegate typeGetInfo;
			public TypeIsStaticDelegate typeIsStatic;
			public TypeGetElementTypeAtPositionDelegate typeGetElementTypeAtPosition;
			public TypeCompareToSpecificationDelegate typeCompareToSpecification;
			public CreateNamedParamDelegate createNamedParam;
			public MethodCallDirectDelegate methodCallDirect;
			public GetMachineInfoDelegate getMachineInfo;
			public FreeMachineInfoDelegate freeMachineInfo;
			public OpenDeviceDelegate openDevice;
			public CloseDeviceDelegate closeDevice;
			public CreateGenericDelegate createGeneric;
			public AddLambdaDestroyCallbackDelegate addLambdaDestroyCallback;
			public AddFieldWithOffsetDelegate addFieldWithOffset;
			public AddPropertyDelegate addProperty;
			public InheritTypeDelegate inheritType;
			/// <summary>
			/// The member is spelled setContructor. Renaming it is harmless to the layout, but any
			/// code that uses the name must change too.
			/// </summary>
			public SetConstructorDelegate setContructor;
			public TypeInstantiateTypeDelegate typeInstantiateType;
			public TypeGetElementTypeDelegate typeGetElementType;
			public CreateTypeClassDelegate createTypeClass;
			public CreatePointerTypeDelegate createPointerType;
			public CreateFunctionTypeDelegate createFunctionType;
			public CreateTypeParameterDelegate createTypeParameter;
			/// <summary>
			/// Placed after createTypeParameter rather than next to runtimeReductionEngine_Add,
			/// because the native layout fixes this position.
			/// </summary>
			public RuntimeReductionEngine_Add_v2_Delegate runtimeReductionEngine_Add_V2;
			public Type_GetClassInfoDelegate typeGetClassInfo;
			public EnumRegisteredTypesDelegate enumRegisteredTypes;
			public RuntimeReductionEngine_EnumFieldsDelegate enumFields;
			public RuntimeReductionEngine_EnumFunctionsDelegate enumFunctions;
			public RuntimeReductionEngine_EnumMethodsDelegate enumMethods;
			public GetMemResourceForDeviceDelegate getMemResourceForDevice;
			public SetupKernelFunctionDelegate setupKernelFunction;
			public SetupDeviceFunctionDelegate setupDeviceFunction;
			public LaunchKernelDelegate launchKernel;
			public IsKernelInitializedDelegate isKernelInitialized;
			public GetDataPtrDelegate getDataPtr;
			public GetLambdaFunctionPtrDelegate getLambdaFunctionPtr;
			public UnmarshalPointerDelegate unmarshalPointer;
			public UnmarshalTypedObjectDelegate unmarshalTypedObject;
			public RegisterInstanceDelegate registerInstance;
			public RegisterModuleFromDataDelegate registerModuleFromData;
			/// <summary>
			/// enumFields2 takes no field name, unlike enumFields above. It has its own slot and is
			/// not an overload.
			/// </summary>
			public EnumFieldsDelegate enumFields2;
			public TypeSetDynamicDispatcher setDynamicDispatcher;
			public ParseNamedParamDelegate parseNamedParam;
			public FreeStringDelegate freeString;
			public EnumVariablesDelegate enumVariables;
			public GetRawSizeOfTypeDelegate getRawSizeOfType;
		};

		
	}
}
