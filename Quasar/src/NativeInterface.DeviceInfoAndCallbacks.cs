/*
 * Defines the data layouts, native function signatures and callback bodies that let code outside
 * .NET exchange machine information, types, symbols and values with the host. The structs use
 * fixed inline byte buffers and plain numeric fields so they can be copied directly into and out
 * of native memory. The delegates fix the Cdecl signatures of the native function table, and most
 * of them report success as a bool and return handles as IntPtr. The private methods unwrap
 * handles and native pointers into managed objects and call into `host`. On failure they record
 * the exception through SetLastError and return false. Enumeration methods build short-lived
 * native buffers for each callback invocation and free them as soon as the callback returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using Quasar.Compiler;

namespace Quasar
{
    /// <summary>
    /// Provides a native client for QUASAR, allowing other programming environments to communicate with QUASAR.
    /// </summary>
    public partial class NativeInterface
    {
        /// <summary>
        /// Holds a QUASAR version
        /// </summary>
        public struct Version
        {
            /// <summary>
            /// Copied from System.Version, so a version built from only major and minor, such as
            /// new System.Version(1, 2), arrives here with build and revision both -1.
            /// </summary>
            public int major;
            public int minor;
            public int build;
            public int revision;

            /// <summary>
            /// Initializes an instance of this structure.
            /// </summary>
            public Version(System.Version ver)
            {
                this.major           = ver.Major;
                this.minor           = ver.Minor;
                this.build           = ver.Build;
                this.revision        = ver.Revision;
            }
        }

        /// <summary>
        /// Holds general CPU information
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CPUInfo
        {
            /// <summary>
            /// Sequential layout with Auto charset; the CPU name is stored inline as a 512-byte
            /// buffer rather than as a pointer to a separately allocated string.
            /// </summary>
            public int numCPUcores;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] cpuName;
            public RuntimeSystem.Platforms platform;
            public Version platformVersion;
            public int archBits;
            public long totalMemory;
        }

        /// <summary>
        /// Holds CUDA info
        /// </summary>
        public struct CUDAInfo
        {
            /// <summary>
            /// No StructLayout attribute is given, but C# structs default to sequential layout, so
            /// the four fields are laid out in declaration order.
            /// </summary>
            public Version driverVersion;
            public Version runtimeVersion;
            public int archBits;
            /// <summary>
            /// Stored as a single byte rather than a bool, so the native side reads exactly one
            /// byte for this field.
            /// </summary>
            public byte installed;
        }
        
        /// <summary>
        /// Describes one computation device; every text field is a fixed-size inline byte buffer
        /// (1024 bytes for the identifier and config file, 512 for the rest), so the whole struct
        /// marshals as one contiguous block.
        /// </summary>
        public struct ComputationDeviceInfo
        {
            public ModuleTargets target;
            public int ordinal;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] deviceId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] shortName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] vendor;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] driverVersion;
            public long totalMemory;
            public byte available;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] deviceConfigFile;
        }

        /// <summary>
        /// Pairs a native handle with a count of references held from outside the managed side; the
        /// constructor takes the starting count as given and does not adjust it.
        /// </summary>
        protected class ObjectMetaInfo
        {
            public IntPtr handle;
            public int extRefCount;

            public ObjectMetaInfo(IntPtr handle, int refCount)
            {
                this.handle = handle;
                this.extRefCount = refCount;
            }
        }


        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateLambda"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate IntPtr CreateLambdaDelegate(IntPtr functionTypeHandle, IntPtr closurePtr, LambdaDelegate lambda);

        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateFunctionType"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate bool CreateFunctionTypeDelegate(FunctionTypes functionType, IntPtr inputTypes, int numInputTypes, IntPtr outputTypes, int numOutputTypes, FunctionTypeFlags flags, out IntPtr retVal);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.AddParameter"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate IntPtr AddParameterDelegate(IntPtr typeHandle, IntPtr typeParamHandle);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.AddRef"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected unsafe delegate void AddRefDelegate(IntPtr handle);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.Close"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool CloseDelegate();
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CloseDevice"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool CloseDeviceDelegate();
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_ArrayGetAt"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_ArrayGetAtDelegate(IntPtr enginePtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_ArraySetAt"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_ArraySetAtDelegate(IntPtr enginePtr, IntPtr x, int numIndices, BoundaryAccessMode boundsMode);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_ConstructMatrix"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_ConstructMatrixDelegate(IntPtr enginePtr, int numRowsOrCols, int unusedFlags);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_ConstructCellMatrix"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_ConstructCellMatrixDelegate(IntPtr enginePtr, int length, int unusedFlags);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.FunctionCall"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_FunctionCallDelegate(IntPtr enginePtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string functionName, int numArgs, int unusedFlags);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_FunctionExists"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool ComputationEngine_FunctionExistsDelegate(IntPtr enginePtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string functionName, int numArgs, int unusedFlags);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.GetEvaluationStack"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate IntPtr ComputationEngine_GetEvaluationStackDelegate(IntPtr enginePtr, IntPtr reserved);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_GetMatrixFactory"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate IntPtr ComputationEngine_GetMatrixFactoryDelegate(IntPtr enginePtr);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_GetName"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_GetNameDelegate(IntPtr enginePtr, IntPtr name, int maxChars);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_GetRuntimeReductionEngine"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate IntPtr ComputationEngine_GetRuntimeReductionEngineDelegate(IntPtr enginePtr);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_GetTypeEnvironment"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate IntPtr ComputationEngine_GetTypeEnvironmentDelegate(IntPtr enginePtr);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_ParallelDo"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_ParallelDoDelegate(IntPtr enginePtr, IntPtr qvDims, IntPtr qvFunc, int numArgs, IntPtr qvRetVal);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.Process"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool ComputationEngine_ProcessDelegate(IntPtr enginePtr, OperatorTypes op);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_SerialDo"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool ComputationEngine_SerialDoDelegate(IntPtr enginePtr, IntPtr qvDims, IntPtr qvFunc, int numArgs, IntPtr qvRetVal);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.ComputationEngine_Synchronize"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool ComputationEngine_SynchronizeDelegate(IntPtr enginePtr, int unusedFlags);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.Constructor32"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate QValue_t32 Constructor32Delegate(IntPtr inArgs, int numArgs);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.Constructor64"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate QValue_t64 Constructor64Delegate(IntPtr inArgs, int numArgs);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateNamedParam"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate IntPtr CreateNamedParamDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string paramName, IntPtr value);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateNDMatrix"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate IntPtr CreateNDMatrixDelegate(IntPtr elemType, IntPtr dims, int numDims);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateObject"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate IntPtr CreateObjectDelegate(IntPtr typeHandle);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreatePointerType"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool CreatePointerTypeDelegate(IntPtr type, out IntPtr retVal);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateSimpleString"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate IntPtr CreateStringDelegate(IntPtr text, int length);
        /// <summary>
        /// Builds a type class from `elemCount` element type handles read from `elemTypes`; the new
        /// handle comes back through `retVal` and the bool reports success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool CreateTypeClassDelegate(IntPtr elemTypes, int elemCount, out IntPtr retVal);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateType"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate IntPtr CreateTypeDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string moduleName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string typeName, CreateTypeFlags flags);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.CreateGeneric"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool CreateGenericDelegate(IntPtr typeHandle, int nArgsIn, IntPtr argsIn, IntPtr argOut);

        /// <summary>
        /// The native side receives a function pointer for `disposeDelegate`, and that pointer
        /// stays valid only while the managed delegate object is still reachable.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate bool AddLambdaDestroyCallbackDelegate(IntPtr lambda, DisposeClosureDelegate disposeDelegate);

        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.AddField"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool AddFieldDelegate(IntPtr typeHandle, 
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string fieldName, IntPtr fieldType);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.AddFieldWithOffset"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool AddFieldWithOffsetDelegate(IntPtr typeHandle, 
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string fieldName, IntPtr fieldType, IntPtr offset);
        /// <summary>
        /// Function declaration for the <see cref="NativeInterface.AddProperty"/> function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe protected delegate bool AddPropertyDelegate(IntPtr typeHandle, 
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Quasar.StringMarshaler")] string propertyName, 
            IntPtr propertyType, IntPtr getProperty, IntPtr setProperty);

        /// <summary>
        /// Builds the native platform list in two levels: an outer block of pointers, and one
        /// separately allocated struct per platform, each filled by StructureToPtr. FreeMachineInfo
        /// releases the result by walking that same pointer table.
        /// </summary>
        private static IntPtr MarshalPlatforms(Quasar.OpenCLPlatformInfo[] platformInfo)
        {
            // Each managed platform entry is mapped to its native counterpart, with the name,
            // vendor and version strings written into that struct's inline buffers.
            var native =
                platformInfo.Map(q =>
                                 {
                                     var r = new OpenCLPlatformInfo();
                                     StringMarshaler.WriteString(r.name, q.name);
                                     StringMarshaler.WriteString(r.vendor, q.vendor);
                                     StringMarshaler.WriteString(r.version, q.version);
                                     return r;
                                 });
            var szStructure = Marshal.SizeOf(typeof(OpenCLPlatformInfo));

            var result = Marshal.AllocHGlobal(szStructure * IntPtr.Size);
            for (var i = 0; i < platformInfo.Length; ++i)
            {
                var ptr = Marshal.AllocHGlobal(szStructure);
                // fDeleteOld is false because the block was just allocated and has no earlier
                // contents to free.
                Marshal.StructureToPtr(native[i], ptr, false);
                // Slot i of the outer table sits at byte offset i * IntPtr.Size, so on a 64-bit
                // process entry 2 is written at offset 16.
                Marshal.WriteIntPtr(result + i * IntPtr.Size, ptr);
            }
            return result;
        }

        /// <summary>
        /// Frees both pointer tables built for a MachineInfo, each entry first and then the table
        /// itself. It returns true if at least one table was released.
        /// </summary>
        private bool FreeMachineInfo(ref MachineInfo machineInfo)
        {
            var freedData = false;
                
                        
            // A zero pointer means the table was never built or was already freed, so that block
            // is skipped.
            if (machineInfo.opencl.platforms != IntPtr.Zero)
            {
                // The loop trusts numPlatforms to match the number of entries actually written to
                // the table.
                for (var i = 0; i < machineInfo.opencl.numPlatforms; ++i)
                {
                    IntPtr ptr = Marshal.ReadIntPtr(machineInfo.opencl.platforms + i * IntPtr.Size);
                    Marshal.FreeHGlobal(ptr);
                }
                Marshal.FreeHGlobal(machineInfo.opencl.platforms);
                // Zeroing the field after freeing makes a second call a no-op. Calling twice on
                // the same struct frees once and then returns false.
                machineInfo.opencl.platforms = IntPtr.Zero;
                freedData = true;
            }

            // Device entries are released the same way as platforms: each pointed-to block is
            // freed, then the table that holds the pointers.
            if (machineInfo.computationDevices != IntPtr.Zero)
            {
                for (var i = 0; i < machineInfo.numComputationDevices; ++i)
                {
                    IntPtr ptr = Marshal.ReadIntPtr(machineInfo.computationDevices + i * IntPtr.Size);
                    Marshal.FreeHGlobal(ptr);
                }
                Marshal.FreeHGlobal(machineInfo.computationDevices);
                machineInfo.computationDevices = IntPtr.Zero;
                freedData = true;
            }

            return freedData;
        }
        
        /// <summary>
        /// Native implementation of the <see cref="NativeInterface.CreateTypeParameter"/> wrapper function.
        /// </summary>
        private bool CreateTypeParameter(string paramName, IntPtr paramType, IntPtr retVal)
        {
            // The type handle is resolved to its managed QTypeInfo before the host builds the
            // parameter. The new handle is written into the slot at `retVal`, which must hold at
            // least IntPtr.Size bytes.
            var type = GetObjFromHandle<QTypeInfo>(paramType);
            Marshal.WriteIntPtr(retVal, CreateHandle(host.CreateTypeParameter(paramName, type)));
            return true;
        }

        /// <summary>
        /// Decoding is handed to the shared StringMarshaler instance, so NUL-terminated native text
        /// is read with the same encoding that the delegates' custom marshalers use.
        /// </summary>
        private static string PtrToString(IntPtr stringVal)
        {
            return (string) StringMarshaler.Instance.MarshalNativeToManaged(stringVal);
        }

        /// <summary>
        /// Convert a string pointer to a managed string object
        /// </summary>
        /// <param name="ptr">The string pointer</param>
        /// <param name="length">The length of the string</param>
        /// <returns>A managed string object</returns>
        protected string PtrToString(IntPtr ptr, int length)
        {
            // The number of bytes read is the given length of characters times the width of one
            // character in the native encoding, so the source buffer must be at least that long.
            // Any trailing NUL characters are trimmed from the decoded text.
            var numBytes = length * StringMarshaler.Encoding.GetByteCount(" ");
            // Example: if the encoding uses two bytes for a space, a length of 5 copies 10 bytes.
            var bytes = new byte[numBytes];
            Marshal.Copy(ptr, bytes, 0, numBytes);
            return StringMarshaler.Encoding.GetString(bytes).TrimEnd('\0');
        }

        /// <summary>
        /// Turns one native symbol record into the compiler's Symbol. Each symbol type reads a
        /// different member of the record: the string pointer, the integer, a real or complex
        /// value, or the argument count.
        /// </summary>
        private static Compiler.Expressions.Symbol ConvertSymbol(TypeEnvironment typeEnv, Symbol sym)
        {
            Compiler.Expressions.Symbol result;
            switch (sym.symbolType)
            {
                case SymbolTypes.SYM_VARIABLE:
                    result = new Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Variable, PtrToString(sym.stringVal));
                    break;
                case SymbolTypes.SYM_OPERATOR:
                    // For operators the integer member carries the OperatorTypes value, which is
                    // cast straight to the enum.
                    result = new Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Operator, ((OperatorTypes)sym.intVal));
                    break;
                case SymbolTypes.SYM_SCALAR:
                    // The scalar width follows the type environment. Under ScalarTypes.Single the
                    // float member is read; under any other setting the double member is read, so
                    // the native side must fill whichever member matches.
                    result = new Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Scalar,
                        typeEnv.ScalarType == ScalarTypes.Single ? sym.floatVal : sym.doubleVal);
                    break;
                case SymbolTypes.SYM_COMPLEXSCALAR:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.ComplexScalar,
                        typeEnv.ScalarType == ScalarTypes.Single ? sym.fcomplexVal : sym.complexVal);
                    break;
                case SymbolTypes.SYM_STRING:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.String, PtrToString(sym.stringVal));
                    break;
                case SymbolTypes.SYM_FUNCTION:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Function, PtrToString(sym.stringVal), sym.numArgs);
                    break;
                case SymbolTypes.SYM_MEMBERFUNCTION:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.MemberFunction, PtrToString(sym.stringVal), sym.numArgs);
                    break;
                case SymbolTypes.SYM_MEMBERREFERENCE:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.MemberReference, PtrToString(sym.stringVal), sym.numArgs);
                    break;
                case SymbolTypes.SYM_ARRAYINDEXER:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.ArrayIndexer, PtrToString(sym.stringVal), sym.numArgs);
                    break;
                case SymbolTypes.SYM_ARRAY2NDLEVELINDEXER:
                    // Second-level indexers and evaluations carry no name, so an empty string is
                    // passed and only the argument count is meaningful.
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Array2ndLevelIndexer, string.Empty, sym.numArgs);
                    break;
                case SymbolTypes.SYM_FUNCTION2NDLEVELEVAL:
                    result = new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Function2ndLevelEval, string.Empty, sym.numArgs);
                    break;
                default:
                    // Any unrecognized symbol type throws. When reached from
                    // RuntimeReductionEngine_Add_V2, that exception is caught there and reported
                    // through SetLastError.
                    throw new NotSupportedException();
            }
            return result;
        }

        /// <summary>
        /// Registers a reduction from native input. It converts the postfix symbol list into an
        /// expression tree, attaches the declared variable types, optionally marks the tree
        /// variadic, and adds it with its action and optional where clause to the host engine's
        /// reduction engine.
        /// </summary>
        private bool RuntimeReductionEngine_Add_V2(IntPtr rrePtr, VariableDecl[] variables, int numVariables, Symbol[] searchExprSymbols, int numSearchExprSymbols, IntPtr action, IntPtr whereClause, int flags)
        {
            try
            {
                var typeEnv = host.ComputationEngine.TypeEnvironment;
                // The symbols arrive in postfix order, and ExpressionTree.Build rebuilds the tree
                // from that order, so the native side must send operands before their operators.
                var searchExrp = new PostFixExpression(searchExprSymbols.Map(sym => ConvertSymbol(typeEnv, sym)));
                var ast = ExpressionTree.Build(searchExrp, null, host.TypeResolver, host.TypeCache);
                var rre = GetObjFromHandle<RuntimeReductionEngine>(rrePtr);
                var actionExpression = GetObjFromHandle<QLambdaExpression>(action);
                // A zero where-clause pointer becomes null, meaning the reduction is registered
                // without a where condition.
                var whereExpression = whereClause == IntPtr.Zero ? null : GetObjFromHandle<QLambdaExpression>(whereClause);
                
                // Each declared variable name is bound to a type parsed from its type-name string.
                // A later declaration with the same name replaces the earlier one in
                // `ast.variables`.
                foreach (var varDecl in variables)
                {
                    var varname = PtrToString(varDecl.varName);
                    var typename = PtrToString(varDecl.typeName);
                    ast.variables[varname] = QTypeInfo.Parse(typename, host.TypeResolver, host.TypeCache, true, false);
                }
                
                // Only bit 0 of `flags` is examined. Flags 1 or 3 mark the tree variadic, while
                // flags 2 leaves it unchanged.
                if ((flags & 1) > 0)
                {
                    ast.flags |= ExpressionTreeNode.Flags.IsVariadic;
                }

                host.ComputationEngine.RuntimeReductionEngine.Add(ast, actionExpression, whereExpression);
            }
            catch (Exception e)
            {
                SetLastError(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports a class's module name, type name, flags, resource sizes, base class and type
        /// parameters back to native buffers. The two type-parameter counts are in/out: on input
        /// they give buffer capacity, on output the number of handles written.
        /// </summary>
        private bool Type_GetClassInfo(out string moduleName, out string typeName, IntPtr typeHandle, out int flags, IntPtr resources, ref int numResources, IntPtr sizePtr, out IntPtr baseClassPtr, ref int numGenericTypeParams, IntPtr genericTypeParams, ref int numInstanceTypeParams, IntPtr instanceTypeparams)
        {
            try
            {
                var type = GetObjFromHandle<QTypeInfo>(typeHandle);

                // The requested memory resources are read as numResources entries of four bytes
                // each from the native `resources` array.
                MemResources[] memResources = new MemResources[numResources];
                unsafe
                {
                    fixed(MemResources* pMemResources = &memResources[0])
                    Unsafe.UnsafeCopyMemory(new IntPtr(pMemResources), resources, numResources * 4);
                }
                IntPtr[] sizes = new IntPtr[numResources];
                QTypeInfo baseClass;
                TypeParameter[] genericTypeParamsArray;
                QTypeInfo[] typeParameters;
                this.host.Type_GetClassInfo(type, out moduleName, out typeName, out flags, memResources, sizes, out baseClass, out genericTypeParamsArray, out typeParameters);
                // Sizes are written back only when the caller supplies a buffer, so passing zero
                // means the caller does not need them.
                if (sizePtr != IntPtr.Zero)
                {
                    Marshal.Copy(sizes, 0, sizePtr, numResources);
                }

                // Without a base class, zero is returned instead of a handle.
                baseClassPtr = baseClass == null ? IntPtr.Zero : CreateHandle(baseClass);
                // The count written is the smaller of capacity and actual count. With room for 2
                // and 3 generic parameters, 2 handles are written and the count becomes 2. A null
                // or empty array gives 0.
                numGenericTypeParams = genericTypeParamsArray.IsNullOrEmpty() ? 0 : Math.Min(numGenericTypeParams, genericTypeParamsArray.Length);
                for (int i = 0; i < numGenericTypeParams; i++)
                {
                    Marshal.WriteIntPtr(genericTypeParams, IntPtr.Size * i, CreateHandle(genericTypeParamsArray[i]));
                }
                // Instance type parameters follow the same capacity rule as the generic parameters
                // above.
                numInstanceTypeParams = typeParameters.IsNullOrEmpty() ? 0 : Math.Min(numInstanceTypeParams, typeParameters.Length);
                for (int i = 0; i < numInstanceTypeParams; i++)
                {
                    Marshal.WriteIntPtr(instanceTypeparams, IntPtr.Size * i, CreateHandle(typeParameters[i]));
                }
            }
            catch (Exception err)
            {
                // On failure every out parameter is reset to a neutral value before returning
                // false. The two counts and the output buffers are left as they were when the
                // exception occurred.
                flags = 0;
                moduleName = null;
                typeName = null;
                baseClassPtr = IntPtr.Zero;
                SetLastError(err);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the fields of a value. For each field, the native callback receives the original
        /// value pointer, the field name, a fresh handle for the field type, and the caller's user
        /// data.
        /// </summary>
        private bool EnumFields2(IntPtr qvObj, EnumFieldsCallback enumFieldsCallback, IntPtr userData)
        {
            QValue obj = UnmarshalValue(qvObj);
            try
            {
                // userData travels through the host as an object and is cast back to IntPtr, so
                // the native callback gets back the same pointer it passed in.
                host.EnumFields(obj, (string fieldName, QTypeInfo fieldType, object uData) => enumFieldsCallback(qvObj, fieldName, CreateHandle(fieldType), (IntPtr)uData), userData);
            }
            catch (Exception e)
            {
                SetLastError(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports every function the host knows about. For each one it builds temporary native
        /// arrays of argument and return type handles plus a marshalled function value, then passes
        /// the native callback's result back to the host.
        /// </summary>
        private bool EnumFunctions(RuntimeReductionEngine_EnumFunctionsCallback callback, IntPtr userData)
        {
            try
            {
                host.EnumFunctions((name, args, returnParams, flags, funcVal, token, uData) =>
                {
                    // Three unmanaged blocks are allocated for each function and released in the
                    // finally block below. The callback may read them but must not keep the
                    // pointers after it returns.
                    IntPtr argsPtr = ToHandleArray(args), returnsPtr = ToHandleArray(returnParams), qvPtr = Marshal.AllocHGlobal(Marshal.SizeOf(QValueNativeType));
                    try
                    {
                        MarshalValue(funcVal, qvPtr);
                        // Counts come from the managed arrays, so the lengths the callback sees
                        // always match the handle arrays built from them.
                        return callback(name, args.Length, argsPtr, returnParams.Length, returnsPtr, (int)flags, qvPtr, token, (IntPtr)uData);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(argsPtr);
                        Marshal.FreeHGlobal(returnsPtr);
                        Marshal.FreeHGlobal(qvPtr);
                    }
                }, userData);
            }
            catch (Exception exc)
            {
                SetLastError(exc);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The marshalled value lives only while the callback runs, so the pointer it receives
        /// must not be kept after it returns.
        /// </summary>
        private bool EnumVariables(EnumVariableCallback callback, IntPtr userData)
        {
            // There is no catch here, so an exception from the host or the callback propagates to
            // the caller instead of being recorded through SetLastError. When the walk completes,
            // the method returns true.
            this.host.EnumVariables((context, name, value, flags, uData) =>
            {
                IntPtr qvPtr = Marshal.AllocHGlobal(Marshal.SizeOf(QValueNativeType));
                try
                {
                    MarshalValue(value, qvPtr);
                    // The context object is converted to a handle on each call, so the callback
                    // receives a handle value rather than a managed reference.
                    return callback(CreateHandle(context), name, qvPtr, flags, (IntPtr)uData);
                }
                finally
                {
                    Marshal.FreeHGlobal(qvPtr);
                }
            }, userData);
            return true;
        }

        /// <summary>
        /// Always throws NotSupportedException; none of the adapters or the user data are used.
        /// </summary>
        private bool SetupKernelFunction(IntPtr qvKernel, KernelLambdaDelegate cpuKernelAdapter, 
            KernelLambdaDelegate cudaKernelAdapter, PrimeKernelLambdaDelegate cudaPrimeKernelAdapter, IntPtr userData)
        {
            throw new NotSupportedException("SetupKernelFunction is at present not supported by this runtime");
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever arguments it receives.
        /// </summary>
        private bool SetupDeviceFunction(IntPtr qvDevice, KernelLambdaDelegate cpuDeviceAdapter, IntPtr funcPtr, IntPtr userData)
        {
            throw new NotSupportedException("SetupDeviceFunction is at present not supported by this runtime");
        }

        /// <summary>
        /// Always throws NotSupportedException, so no launch parameters are read.
        /// </summary>
        private bool LaunchKernel(IntPtr qvKernel, IntPtr @params, IntPtr paramsSize, IntPtr closurePtr, IntPtr args, ivec3 grid_dim, ivec3 block_dim, int flags, int deviceId, IntPtr executionStream)
        {
            throw new NotSupportedException("Launch is at present not supported by this runtime");
        }

        /// <summary>
        /// Reports every kernel as uninitialized, whatever value is passed.
        /// </summary>
        private bool IsKernelInitialized(IntPtr qvKernel)
        {
            return false;
        }

        /// <summary>
        /// Extracts a raw native pointer from a value. This succeeds only when the value is an
        /// untyped object wrapping a NativeObjectWrapper and the request is for CPU or single-CUDA
        /// memory; every other case yields false and a zero pointer.
        /// </summary>
        private bool GetDataPtr(IntPtr qvPtr, MemResources memResource, out IntPtr ptr)
        {
            QValue qPtr = UnmarshalValue(qvPtr);
            if (qPtr.type == QValue.Types.QVT_UNTYPEDOBJECT)
            {
                if (memResource == MemResources.MEMRESOURCE_SINGLE_CUDA || memResource == MemResources.MEMRESOURCE_CPU)
                {
                    NativeObjectWrapper objectWrapper = qPtr.value as NativeObjectWrapper;
                    if (objectWrapper != null)
                    {
                        ptr = objectWrapper.nativePtr;
                        return true;
                    }
                }
            }
            // The out parameter is set on the failure path too, so callers always receive a
            // defined pointer.
            ptr = IntPtr.Zero; 
            return false;
        }

        /// <summary>
        /// Wraps a native COM-style pointer as a host object, holding one reference on it for as
        /// long as the wrapper lives.
        /// </summary>
        private class NativeObjectWrapper : QObject
        {
            public IntPtr nativePtr;

            public NativeObjectWrapper(IComputationEngine engine, IntPtr nativePtr, QTypeInfo typeInfo)
                : base(engine, typeInfo, true, false)
            {
                this.nativePtr = nativePtr;
                // AddRef in the constructor is balanced by Release in Dispose, keeping the native
                // object alive at least until the wrapper is disposed.
                Marshal.AddRef(nativePtr);
            }

            public override void Dispose()
            {
                // The base object is disposed before the native reference is released.
                base.Dispose();
                Marshal.Release(nativePtr);
            }
        }

        /// <summary>
        /// Registers a handler for exceptions reported through GLib's exception manager.
        /// </summary>
        public static void Main()
        {
            // Subscribing adds one handler per call, so calling Main more than once would print
            // each exception more than once.
            GLib.ExceptionManager.UnhandledException += GLib_ExceptionManager_UnhandledException;
        }

        /// <summary>
        /// Some exceptions occur that are not properly caught, since GTK# does
        /// not support this.
        /// </summary>
        private static void GLib_ExceptionManager_UnhandledException(GLib.UnhandledExceptionArgs args)
        {
            // The handler only prints the exception text to standard output; it does not rethrow
            // or stop the process.
            Console.WriteLine("GLib unhandled exception:");
            Console.WriteLine(args.ExceptionObject.ToString());
        }

        /// <summary>
        /// Compares objects by identity only. Two distinct string instances holding the same text
        /// are unequal here.
        /// </summary>
        protected class ReferenceComparer : IEqualityComparer<object>
        {
            public ReferenceComparer()
            {
            }

            public bool Equals(object a, object b)
            {
                return Object.ReferenceEquals(a, b);
            }

            public int GetHashCode(object obj)
            {
                // RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, so the hash
                // agrees with the reference-equality test in Equals.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

    }
}
