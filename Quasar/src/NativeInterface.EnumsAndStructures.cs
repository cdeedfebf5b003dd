/*
 * Declares the interop shapes NativeInterface uses to talk to a native runtime: symbol kind codes,
 * a runtime settings block with its flag mask, the Symbol union, the VariableDecl pair, and Cdecl
 * delegate types. Those delegate types describe native function pointers, and some describe
 * managed callbacks that are handed to native code as parameters of other delegates. Most string
 * parameters go through Quasar.StringMarshaler, while arrays and buffers travel as raw pointers
 * with their counts beside them. Every layout here is a binary contract, so field order, field
 * sizes and enum values must stay in step with the native side.
 */
using System;
using System.IO.Compression;
using System.Management;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Remoting;

namespace Quasar
{
	public partial class NativeInterface {

		#region Enums & Structures

		/// <summary>
		/// Each kind is pinned to an explicit int because it is stored in Symbol.symbolType and
		/// passed across by number; renumbering or inserting a member shifts what every later value
		/// means to the receiver.
		/// </summary>
		protected enum SymbolTypes : int {
			SYM_STRING = 0,
			SYM_SCALAR = 1,
			SYM_COMPLEXSCALAR = 2,
			SYM_VARIABLE = 3,
			SYM_TYPENAME = 4,
			SYM_OPERATOR = 5,
			SYM_FUNCTION = 6,
			SYM_ARRAYINDEXER = 7,
			SYM_ARRAY2NDLEVELINDEXER = 8,
			SYM_CELLARRAYCONSTRUCTOR = 9,
			SYM_REFERENCER = 10,
			SYM_MEMBERREFERENCE = 11,
			SYM_MEMBERFUNCTION = 12,
			SYM_FUNCTION2NDLEVELEVAL = 13,
			SYM_VARIABLEDECL = 14,
			SYM_TYPECHECK = 15,
			SYM_VARIABLEASSIGNMENT = 16
		}

		// Supported runtime settings
		[Flags]
		public enum RuntimeSettingsFlags : ulong {
			/// <summary>
			/// Each value is a single bit so several can be OR-ed into RuntimeSettings.flags; bit
			/// 0x1 is not assigned, so a mask of 0x6 means exactly the NaN and Inf entries.
			/// </summary>
			EnableExceptionOnNanSet = 0x2,
			EnableExceptionOnInfSet = 0x4,
			MaxConcurrentKernelsSet = 0x8,
			CudaUnifiedMemoryModeSet = 0x10,
			GpuMemoryModelSet = 0x20,
			GpuSchedulingModeSet = 0x40,
			KernelDynamicMemorySet = 0x80,
			KernalDynamicMemoryMaxBlocksize = 0x100,
			UseHw16bitFloatTexturesSet = 0x200,
			EnableBoundsChecksSet = 0x400,
			EnableOpenGL = 0x800,
			GLAntiAliasingModeSet = 0x1000,
			EnableCudaPinnedHostMemory = 0x2000
		}

		/// <summary>
		/// A bool return without MarshalAs crosses the boundary as a 4-byte value, and string
		/// parameters tagged with StringMarshaler are converted by it in whichever direction the
		/// call runs.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ReadVariableDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string varName, IntPtr value);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RegisterInstanceDelegate(IntPtr objPtr, IntPtr typeHandle, IntPtr poutPtr);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RegisterModuleDelegate(RegisterModuleOptions options, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string fileName, RegisterModuleFlags flags);

		/// <summary>
		/// data and dataSize are plain pointer-sized values, so marshalling copies nothing and the
		/// buffer must stay valid for the whole call.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RegisterModuleFromDataDelegate(RegisterModuleOptions options, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string moduleName, IntPtr data, IntPtr dataSize, RegisterModuleFlags flags);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool ReleaseDelegate(IntPtr handle);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void RunAppDelegate();

		// Runtime settings
		[StructLayout(LayoutKind.Sequential)]  
		public struct RuntimeSettings {
			/// <summary>
			/// Sequential layout marshals the fields in declaration order, so the native reader's
			/// offsets depend on this exact order and on each field's size.
			/// </summary>
			public System.Int32 structSize;
			/// <summary>
			/// loadCompiler is a 1-byte field, whereas each System.Boolean below is marshalled by
			/// default as a 4-byte value, so swapping these types moves every later field.
			/// </summary>
			public System.Byte loadCompiler;
			public ScalarTypes scalarType;
			public System.Boolean enableConcurrentKernelExecution;
			/// <summary>
			/// flags holds RuntimeSettingsFlags bits; its ulong base makes it an 8-byte field in
			/// the middle of the block.
			/// </summary>
			public RuntimeSettingsFlags flags;
			public System.Boolean enableExceptionOnNaN;
			public System.Boolean enableExceptionOnInf;
			public System.Int32 maxConcurrentKernels;
			public CUDAUnifiedMemoryModes cudaUnifiedMemoryMode;
			public GPUMemoryModel gpuMemoryModel;
			public GPUSchedulingMode gpuSchedulingMode;
			public System.Int32 kernelDynamicMemory;
			public System.Int32 kernelDynamicMemoryMaxBlockSize;
			public System.Boolean useHw16bitFloatTextures;
			public System.Boolean enableBoundsChecks;
			public System.Boolean enableOpenGL;
			public System.Boolean enableCudaPinnedHostMemory;
			public GLAntialiasingModes glAntialiasingMode;
		};

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_AddDelegate(IntPtr rre, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string searchExpr, IntPtr action, IntPtr whereClause, int unusedFlags);

		/// <summary>
		/// Each array length comes from the parameter at its zero-based SizeParamIndex: index 2 is
		/// numVariables and index 4 is numSearchExprSymbols, so passing 3 with a 3-entry
		/// VariableDecl array marshals exactly those three entries.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_Add_v2_Delegate(IntPtr rre, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] VariableDecl[] variables, int numVariables, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=4)] Symbol[] searchExprSymbols, int numSearchExprSymbols, IntPtr action, IntPtr whereClause, int flags);

		/// <summary>
		/// SizeParamIndex 3 points at numOffsets, so offsets arrives as an array of that many
		/// pointer-sized values. A delegate instance handed to native code as this callback must
		/// stay referenced from managed code for as long as native code may call it, or the garbage
		/// collector can reclaim it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumFieldsCallback(IntPtr typeHandle,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string fieldName,
			IntPtr fieldType,
			int numOffsets,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] IntPtr[] offsets,
			IntPtr userData);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumFieldsDelegate(IntPtr typeHandle,
			int numOffsets,
			IntPtr memResources,
			RuntimeReductionEngine_EnumFieldsCallback enumFieldsCallback,
			IntPtr userData);

		/// <summary>
		/// inArgTypes and outArgTypes are raw pointers, so reading them needs manual marshalling
		/// sized by numInArgs and numOutArgs.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumFunctionsCallback(
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string functionName,
			int numInArgs,
			IntPtr inArgTypes,
			int numOutArgs,
			IntPtr outArgTypes,
			int flags,
			IntPtr qvFunctionVal,
			int token,
			IntPtr userData);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumFunctionsDelegate(RuntimeReductionEngine_EnumFunctionsCallback callback, IntPtr userData);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumMethodsCallback(
			IntPtr typeHandle,
			[MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string functionName,
			int numInArgs,
			IntPtr inArgTypes,
			int numOutArgs,
			IntPtr outArgTypes,
			int flags,
			IntPtr userData);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_EnumMethodsDelegate(IntPtr typeHandle, RuntimeReductionEngine_EnumMethodsCallback callback, IntPtr userData);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool RuntimeReductionEngine_RemoveDelegate(IntPtr rre, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string searchExpr, int unusedFlags);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetConstructorDelegate(IntPtr objType, IntPtr constructor);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetFieldDelegate(IntPtr obj, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string fieldName, IntPtr value);

		/// <summary>
		/// The adapter delegates are handed to native code as function pointers, so each adapter
		/// instance must also stay referenced while native code can still call it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetupDeviceFunctionDelegate(IntPtr qvDevice, KernelLambdaDelegate cpuDeviceAdapter, IntPtr funcPtr, IntPtr userData);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool SetupKernelFunctionDelegate(IntPtr qvKernel, KernelLambdaDelegate cpuKernelAdapter, KernelLambdaDelegate cudaKernelAdapter, PrimeKernelLambdaDelegate cudaPrimeKernelAdapter, IntPtr userData);

		[StructLayout(LayoutKind.Explicit, Size=24)]
		protected struct Symbol {
			/// <summary>
			/// Explicit layout makes a tagged union: symbolType and numArgs fill the first 8 bytes
			/// and every value field starts at offset 8, so writing one overwrites the others and
			/// only the member matching symbolType should be read. The fixed Size of 24 leaves 16
			/// bytes for the value; for example, writing intVal sets only the first 4 of them.
			/// </summary>
			[FieldOffset(0)] public SymbolTypes symbolType;
			[FieldOffset(4)]  public int numArgs;
			/// <summary>
			/// stringVal is a raw pointer rather than a marshalled string, so the text it points to
			/// must be allocated and kept valid by whoever builds the Symbol array.
			/// </summary>
			[FieldOffset(8)]  public IntPtr stringVal;
			[FieldOffset(8)]  public int intVal;
			[FieldOffset(8)]  public float floatVal;
			[FieldOffset(8)]  public double doubleVal;
			[FieldOffset(8)]  public FltComplex fcomplexVal;
			[FieldOffset(8)]  public Complex complexVal;
		};

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ArrayGetAtDelegate(IntPtr stackPtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ArraySetAtDelegate(IntPtr stackPtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ClearDelegate(IntPtr stackPtr);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_EvaluateDelegate(IntPtr stackPtr, IntPtr x);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_FunctionCallDelegate(IntPtr stackPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string functionName, int numArgs, int unusedFlags);

		/// <summary>
		/// Returns the count directly as an int instead of a bool status.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate int Stack_GetCountDelegate(IntPtr stackPtr);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PopContextDelegate(IntPtr stackPtr);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PopMultipleDelegate(IntPtr stackPtr, IntPtr x, int cnt);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_ProcessDelegate(IntPtr stackPtr, OperatorTypes op);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PushContextDelegate(IntPtr stackPtr);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Stack_PushMultipleDelegate(IntPtr stackPtr, IntPtr x, int cnt);

		/// <summary>
		/// MarshalAs U1 makes the out result a single byte, unlike the default 4-byte bool used for
		/// the return value.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeCompareToSpecificationDelegate(IntPtr typeHandle, IntPtr specTypeHandle, [MarshalAs(UnmanagedType.U1)] out bool result);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate ScalarTypes TypeEnvironment_GetScalarTypeDelegate(IntPtr typeEnv);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeGetElementTypeAtPositionDelegate(IntPtr typeHandle, int dims, IntPtr pos, out IntPtr retVal);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeGetElementTypeDelegate(IntPtr type, out IntPtr retVal);

		/// <summary>
		/// Every parameter after typeHandle is a raw pointer, so any values written through them
		/// land in memory the caller supplies and must read back manually.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeGetInfoDelegate(IntPtr typeHandle, IntPtr dataType, IntPtr maxDims, IntPtr vectorLength, IntPtr accessModifier, IntPtr isIntegerType, IntPtr isPointer);


		/// <summary>
		/// The string comes back as a pointer plus a length, so StringMarshaler is not involved and
		/// the caller decodes the text itself.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeGetStringDelegate(IntPtr strHandle, out IntPtr strVal, out int strLength);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeInstantiateTypeDelegate(IntPtr type, IntPtr instanceTypeParams, int numTypeParams, out IntPtr retVal);

		/// <summary>
		/// Without MarshalAs this out bool is marshalled as a 4-byte value, unlike the 1-byte
		/// result of TypeCompareToSpecificationDelegate.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeIsStaticDelegate(IntPtr typeHandle, out bool result);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool TypeSetDynamicDispatcher(IntPtr typeHandler, DynamicDispatchers disp, DynamicCallDelegate del);

		/// <summary>
		/// The two out strings are built from native pointers by
		/// StringMarshaler.MarshalNativeToManaged. The ref counts are sent in and may be
		/// overwritten on return, while resources, size and the type-parameter arrays are raw
		/// pointers the caller provides.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool Type_GetClassInfoDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] out string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] out string typeName, IntPtr typeHandle, out int flags, IntPtr resources, ref int numResources, IntPtr size, out IntPtr baseClass, ref int numGenericTypeParams, IntPtr genericTypeParams, ref int numInstanceTypeParams, IntPtr instanceTypeParams);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool UnloadModuleDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string moduleName);

		/// <summary>
		/// Returns void, so an unlock reports no status back.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void UnlockDelegate(IntPtr handle, LockingModes lockingMode, MemResources memResource);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool UnmarshalPointerDelegate(IntPtr qv, IntPtr ptr, IntPtr data, IntPtr dataSize, DataTypes dataType, int deviceIndex, int flags);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool UnmarshalTypedObjectDelegate(IntPtr qv, IntPtr ptr, IntPtr size, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string typeName, int deviceId, int flags);

		/// <summary>
		/// There is no StructLayout attribute, but C# structs default to sequential layout, so each
		/// entry in the Add_v2 array is two consecutive pointers. Both are raw pointers, so no
		/// string conversion happens for them.
		/// </summary>
		protected struct VariableDecl
		{
			public IntPtr typeName;
			public IntPtr varName;
		};

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate bool WriteVariableDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Quasar.StringMarshaler")] string varName, IntPtr value);

		

		#endregion
	}
}
