/*
 * Loads native CPU modules (shared libraries), binds their optional init, term and dynamic-memory
 * entry points, resolves and caches their exported function pointers, and turns native return
 * values back into QValues. Modules come either from a file path or from a compressed resource
 * that LoadModuleFromAssembly writes to the intermediate directory before calling LoadModule. Two
 * maps hold the state shared by every method here: moduleLookup maps a module name to its library
 * handle, and modules maps that handle to its ModuleInfo record. UnloadModule undoes LoadModule in
 * reverse: it uncaches pointers, runs module_term, frees the library and drops both map entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Quasar.Compiler;
using Quasar.Computations.Math;
using Quasar.Profiler;
using Quasar.TypeSystem;
using MethodInfo = System.Reflection.MethodInfo;
using Type = System.Type;
using Quasar.Computations.Runtime;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Computations.Runtime.Dynamic;

namespace Quasar.Computations.CPU
{
    public sealed partial class CpuEngine : IComputationEngine, IDisposable
    {
        /// <summary>
        /// Record kept per loaded library in the modules map, keyed by the library handle;
        /// GetModuleFunction fills cachedFunctions and UnloadModule walks it to uncache every
        /// pointer before the library is freed.
        /// </summary>
        public class ModuleInfo
        {
            public string moduleName;
            public System.IntPtr moduleHandle;
            public string path;
            public ModuleInitDelegate moduleInit;
            public ModuleTermDelegate moduleTerm;
            public GetTotalUsedSizeDelegate totalUsedSize;
            public ScrubDelegate scrub;
            /// <summary>
            /// Address of the module's "_error" export, or IntPtr.Zero when the library does not
            /// export it; GetModuleErrorPointer hands it out as is.
            /// </summary>
            public IntPtr errorPtr;
            /// <summary>
            /// Keyed by the name passed to GetModuleFunction, not by the symbol that was actually
            /// found, so "foo" maps to the pointer of "_foo", "foo" or "foo_cpu", whichever
            /// resolved first.
            /// </summary>
            public Dictionary<string, NativeCpuFunction> cachedFunctions = new Dictionary<string, NativeCpuFunction>();
        }

        /// <summary>
        /// Backed by int so that, as the code field of ErrorArgs, it takes four bytes like the
        /// Int32 field beside it.
        /// </summary>
        enum ErrorCodes : int
        {
            None = 0,
            OutOfBounds = 1,
            Overflow = 2,
            UserError = 3,
            NanOrInf = 4,
            NaN = 5,
            AssertionFailed = 6,
            DynMemBlockSizeTooLarge = 7,
            DynMemOutOfMemory = 8,
            DynMemInvalidState = 9
        }

        /// <summary>
        /// Fields keep declaration order (C# structs default to sequential layout): data pointer,
        /// byte count as a 32-bit int, then the error code.
        /// </summary>
        struct ErrorArgs
        {
            public IntPtr target;
            public Int32 target_bytes;
            public ErrorCodes code;
        }

        /// <summary>
        /// Pairs a resolved native pointer with its owning module record and the requested name, so
        /// a cached entry can be traced back to the module that must stay loaded for the pointer to
        /// remain valid.
        /// </summary>
        public struct NativeCpuFunction
        {
            /// <summary>
            /// Function pointer
            /// </summary>
            public readonly IntPtr ptr;
            public readonly ModuleInfo moduleInfo;
            public readonly string functionName;

            public NativeCpuFunction(ModuleInfo moduleInfo, string functionName, IntPtr ptr)
            {
                this.moduleInfo = moduleInfo;
                this.functionName = functionName;
                this.ptr = ptr;
            }

            /// <summary>
            /// Lets a NativeCpuFunction be passed wherever an IntPtr is expected; the module and
            /// name are dropped in the conversion.
            /// </summary>
            public static implicit operator IntPtr(NativeCpuFunction fun)
            {
                return fun.ptr;
            }
        }

        /// <summary>
        /// All four delegates use Cdecl to match the native exports that LoadModule turns into
        /// delegates; this one returns the module's used byte count through the out parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GetTotalUsedSizeDelegate(out long size);

        /// <summary>
        /// CallModuleInitFunction always passes IntPtr.Zero for moduleDetails and 0 for flags; only
        /// the host parameter block carries data.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ModuleInitDelegate(IntPtr hostprivParams, IntPtr moduleDetails, int flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ModuleTermDelegate();

        /// <summary>
        /// Installed on the dynamic memory manager when the module exports dynmem_scrub.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ScrubDelegate(IntPtr ptr, int count);

        /// <summary>
        /// Converts the native return value of a module function into a QValue, according to its declaration.
        /// </summary>
        private QValue UnmarshalReturnValue(object ret, ArgumentDecl decl)
        {
            Matrix matrix;
            QValue result;
            GCHandle retHandle;
            // The branch is picked from the declared type id, not from the runtime type of ret, so
            // ret must be boxed in the shape the declaration implies or the casts below throw
            // InvalidCastException.
            switch (decl.typeId)
            {
                case KTypeId.iscalar:
                    // Convert.ToInt32 accepts any convertible boxed integer, so a boxed short or
                    // long also works here, as long as it fits in 32 bits; the result is widened
                    // to double for the QValue constructor.
                    result = new QValue((double)Convert.ToInt32(ret));
                    break;
                case KTypeId.scalar:
                    // Unboxing needs the exact boxed type: in single mode the box holds a float,
                    // which is unboxed as float and then widened, since unboxing a float straight
                    // to double would throw.
                    result = typeEnvironment.ScalarType == ScalarTypes.Single ? new QValue((double)(float)ret) : new QValue((double)ret);
                    break;
                case KTypeId.cscalar:
                    // Same rule as the real scalar: single mode unboxes a FltComplex and converts
                    // it to Complex, double mode unboxes Complex directly.
                    result = typeEnvironment.ScalarType == ScalarTypes.Single ? new QValue((Complex)(FltComplex)ret) : new QValue((Complex)ret);
                    break;
                case KTypeId.vecX:
                    // A fixed-length vector comes back by value; the shape is fixedMatrixSize when
                    // declared, otherwise a row vector, e.g. typeLength 4 gives a 1x4 matrix with
                    // numel 4.
                    matrix = MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, typeEnvironment.NativeScalarType, decl.type.fixedMatrixSize ?? new int[] { 1, decl.type.typeLength.Value });
                    matrix.BeginWrite();
                    // Pinning the boxed struct gives a stable address for Marshal.Copy, which
                    // reads numel elements of the engine's scalar type out of it; the handle is
                    // freed at once after the copy.
                    retHandle = GCHandle.Alloc(ret, GCHandleType.Pinned);
                    if (typeEnvironment.ScalarType == ScalarTypes.Single)
                        Marshal.Copy(retHandle.AddrOfPinnedObject(), (float[])matrix.raw, 0, Math2.LongToInt(matrix.numel));
                    else
                        Marshal.Copy(retHandle.AddrOfPinnedObject(), (double[])matrix.raw, 0, Math2.LongToInt(matrix.numel));
                    retHandle.Free();
                    result = new QValue(QValue.Types.QVT_MATRIX, matrix);
                    break;
                case KTypeId.cvecX:
                    // Complex vectors are copied as raw bytes instead: byte count =
                    // Marshal.SizeOf(elemType) * numel, so an element type that marshals to 16
                    // bytes and a 1x4 vector copy 64 bytes.
                    ComplexMatrix complexMatrix = MatrixFactory.CAlloc(AllocationFlags.ForceCPUTarget, typeEnvironment.NativeComplexType, decl.type.fixedMatrixSize ?? new int[] { 1, decl.type.typeLength.Value });
                    complexMatrix.BeginWrite();
                    retHandle = GCHandle.Alloc(ret, GCHandleType.Pinned);
                    // The destination array is pinned as well because the copy works on raw
                    // addresses, and both handles are released once it finishes.
                    GCHandle rawHandle = GCHandle.Alloc(complexMatrix.raw, GCHandleType.Pinned);
                    Unsafe.UnsafeCopyMemory(rawHandle.AddrOfPinnedObject(), retHandle.AddrOfPinnedObject(), Marshal.SizeOf(complexMatrix.elemType) * complexMatrix.numel);
                    rawHandle.Free();
                    retHandle.Free();
                    result = new QValue(QValue.Types.QVT_COMPLEXMATRIX, complexMatrix);
                    break;
                case KTypeId.ivecX:
                    // Integer vectors use typeLength only and do not depend on the scalar type,
                    // since the elements are always copied as int; MatrixFactory.New then builds
                    // the matrix from the filled array.
                    int length = decl.type.typeLength.Value;
                    int[] values = new int[length];
                    retHandle = GCHandle.Alloc(ret, GCHandleType.Pinned);
                    Marshal.Copy(retHandle.AddrOfPinnedObject(), values, 0, values.Length);
                    retHandle.Free();
                    matrix = MatrixFactory.New(AllocationFlags.None, values, decl.type.fixedMatrixSize ?? new int[] { 1, length });
                    result = new QValue(QValue.Types.QVT_MATRIX, matrix);
                    break;
                case KTypeId.vec:
                    // Dynamic vectors come back as a MarshallableVector holding a data pointer and
                    // one dimension.
                    FastMethodInvoker.MarshallableVector vector = (FastMethodInvoker.MarshallableVector)ret;
                    // If the pointer belongs to a matrix that is already pinned, that matrix is
                    // reused and Addref'd, so the new QValue holds its own reference on the shared
                    // object.
                    matrix = CpuPin.GetOwner(vector.ptr) as Matrix;
                    if (matrix == null)
                    {
                        // Otherwise the data lives in native memory: a matrix of the declared
                        // element type and size is created, attached to that pointer, and
                        // registered with the kernel memory manager so the block is tracked.
                        Type elemType = decl.type.GetElementType().GetRawType(typeEnvironment, false);
                        matrix = MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, elemType, new ElemMaxDims(decl.type.GetMaxElemDims()), new int[] { vector.dim1 });
                        ((IPinnableObject)matrix).IFoundYouInUnmanagedMemoryAt(vector.ptr);
                        CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(matrix);
                    }
                    else
                    {
                        matrix.Addref();
                    }
                    // Called on both paths, so the result is always in read state when it is
                    // wrapped.
                    matrix.BeginRead();
                    result = new QValue(QValue.Types.QVT_MATRIX, matrix);
                    break;
                case KTypeId.mat:
                    // Same owner-or-attach steps as the vector case, with two dimensions taken
                    // from the marshalled matrix.
                    FastMethodInvoker.MarshallableMatrix mat = (FastMethodInvoker.MarshallableMatrix)ret;
                    matrix = CpuPin.GetOwner(mat.ptr) as Matrix;
                    if (matrix == null)
                    {
                        Type elemType = decl.type.GetElementType().GetRawType(typeEnvironment, false);
                        matrix = MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, elemType, new ElemMaxDims(decl.type.GetMaxElemDims()), new int[] { mat.dim1, mat.dim2 });
                        ((IPinnableObject)matrix).IFoundYouInUnmanagedMemoryAt(mat.ptr);
                        CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(matrix);
                    }
                    else
                    {
                        matrix.Addref();
                    }
                    matrix.BeginRead();
                    result = new QValue(QValue.Types.QVT_MATRIX, matrix);
                    break;
                case KTypeId.cube:
                    // Same steps again with three dimensions.
                    FastMethodInvoker.MarshallableCube cube = (FastMethodInvoker.MarshallableCube)ret;
                    matrix = CpuPin.GetOwner(cube.ptr) as Matrix;
                    if (matrix == null)
                    {
                        Type elemType = decl.type.GetElementType().GetRawType(typeEnvironment, false);
                        matrix = MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, elemType, new ElemMaxDims(decl.type.GetMaxElemDims()), new int[] { cube.dim1, cube.dim2, cube.dim3 });
                        ((IPinnableObject)matrix).IFoundYouInUnmanagedMemoryAt(cube.ptr);
                        CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(matrix);
                    }
                    else
                    {
                        matrix.Addref();
                    }
                    matrix.BeginRead();
                    result = new QValue(QValue.Types.QVT_MATRIX, matrix);
                    break;
                case KTypeId.ncube:
                    // The number of dimensions depends on max_dims, so dimensions and data pointer
                    // are read through helper calls instead of fixed struct fields.
                    int[] dims = FastMethodInvoker.CubeTypeGetDimensions(ret, decl.type.max_dims);
                    IntPtr dataPtr = FastMethodInvoker.CubeTypeGetPointer(ret);
                    matrix = CpuPin.GetOwner(dataPtr) as Matrix;
                    if (matrix == null)
                    {
                        Type elemType = decl.type.GetElementType().GetRawType(typeEnvironment, false);
                        matrix = MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, elemType, new ElemMaxDims(decl.type.GetMaxElemDims()), dims);
                        ((IPinnableObject)matrix).IFoundYouInUnmanagedMemoryAt(dataPtr);
                        CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(matrix);
                    }
                    else
                    {
                        matrix.Addref();
                    }
                    matrix.BeginRead();
                    result = new QValue(QValue.Types.QVT_MATRIX, matrix);
                    break;
                case KTypeId.typed_object:
                    // Pointer-declared objects may be shared with existing managed objects;
                    // by-value objects are always rebuilt from the raw value.
                    if (decl.type.IsPointer)
                    {
                        // A null pointer gives QTypedObject.Null, and the break leaves the switch
                        // before CoreLibrary.Addref below, so the null object is never Addref'd.
                        if ((IntPtr)ret == IntPtr.Zero)
                        {
                            result = QTypedObject.Null;
                            break;
                        }
                        // A known owner is reused with only BeginRead; an unknown pointer gets a
                        // new instance that is attached, registered, and then has its data moved
                        // into managed memory.
                        QTypedObject typedObject = CpuPin.GetOwner((IntPtr)ret) as QTypedObject;
                        if (typedObject == null)
                        {
                            typedObject = decl.type.GetTypedObjectInfo().CreateInstance<QTypedObject>(this, false, null);
                            IPinnableObject pinnable = (IPinnableObject)typedObject;
                            pinnable.IFoundYouInUnmanagedMemoryAt((IntPtr)ret);
                            CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(pinnable);
                            pinnable.TransferToManagedMemory();
                        }
                        else
                        {
                            typedObject.BeginRead();
                        }
                        result = new QValue(QValue.Types.QVT_TYPEDOBJECT, typedObject);
                    }
                    else
                    {
                        // By-value objects are built from the boxed raw struct and cast straight
                        // to a QValue.
                        result = (QValue)decl.type.GetTypedObjectInfo().CreateInstanceFromRaw(ret, false);
                    }
                    // Runs for every typed-object result except the null pointer, which left the
                    // switch earlier.
                    CoreLibrary.Addref(result);
                    break;
                case KTypeId.@void:
                    // The generic case: the native interface decodes the value, which must then
                    // match the declared spec or an ApplicationException names both the actual and
                    // the expected type.
                    result = CpuMgr.Engine.NativeInterface.UnmarshalObjValue(ret);
                    if (!result.CompliesWithTypeSpec(decl.type))
                        throw new ApplicationException(String.Format("Return value (of type '{0}') does not match with the specification '{1}'!", result.Type, decl.type.ToString()));
                    break;
                default:
                    // Any type id without a branch above fails here instead of returning a default
                    // value.
                    throw new NotImplementedException();
            }
            return result;
        }

        /// <summary>
        /// The CPU engine reports itself as its own CPU engine.
        /// </summary>
        IComputationEngine IComputationEngine.CpuEngine
        {
            get
            {
                return this;
            }
        }

		/// <summary>
		/// Gets the Runtime API object
		/// </summary>
		RuntimeAPI IComputationEngine.RuntimeAPI 
		{ 
			get 
			{ 
				return runtimeAPI;
			}
		}
		
		/// <summary>
		/// Gets the settings used to initialize the CPU runtime
		/// </summary>
		RuntimeSettings IComputationEngine.RuntimeSettings 
		{ 
			get 
			{ 
				return runtimeSettings;
			}
		}

        /// <summary>
        /// Gets the type cache.
        /// </summary>
        /// <value>
        /// The type cache.
        /// </value>
        public TypeCache TypeCache
        {
            get { return typeCache; }
        }

        /// <summary>
        /// Only IPinnableObject instances pinned for the CPU target are supported; the write flag
        /// comes from testing the Write bit of the mode, and any other target throws.
        /// </summary>
        public IPin PinObject(IRefCountable obj, PinningTargets target, ReadWriteModes readWriteMode)
        {
            if (!(obj is IPinnableObject))
                throw new InvalidOperationException("Not possible to lock an object of this type!");
            switch (target)
            {
                case PinningTargets.CPU:
                    return CpuPin.Get((IPinnableObject)obj, (readWriteMode & ReadWriteModes.Write) > 0);
            }
            throw new InvalidOperationException();
        }

        ICommand IComputationEngine.CreateCommand()
        {
            return new CpuCommand(this);
        }

        /// <summary>
        /// Only SupportedPlatformTargets is answered, and the index argument is ignored; every
        /// other property returns false with a null value.
        /// </summary>
        bool IComputationEngine.QueryProperty(EngineProperties property, int index, out object value)
        {
            bool success = false;
            value = (object)null;
            if (property == EngineProperties.SupportedPlatformTargets)
            {
                value = PlatformTargets.CPU;
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Empty body: calling it has no effect.
        /// </summary>
        public void Synchronize()
        {
		}
		
		/// <summary>
		/// A name that is already loaded does not load the library again: its term then init
		/// functions run on the existing handle and moduleFileName is ignored. A new name loads the
		/// library, resolves its optional exports (each missing one leaves a null delegate), calls
		/// init and records the module.
		/// </summary>
		public void LoadModule(string moduleFileName, string moduleName)
		{
			IntPtr module;
			ModuleInfo moduleInfo;
			if (moduleLookup.TryGetValue(moduleName, out module) && modules.TryGetValue(module, out moduleInfo))
			{
				if (moduleInfo.moduleTerm != null)
				{
					moduleInfo.moduleTerm();
				}

                CallModuleInitFunction(moduleInfo.moduleInit);
				return;
			}

			IntPtr moduleHandle = CpuMgr.Generic_LoadLibrary(moduleFileName);

            // Register module with the dynamic memory manager
            dynamicMemoryMgr.InitializeModule(moduleHandle, moduleName);

            // Get function pointer to the "_error" symbol if such a thing exists
            IntPtr errorPtr = CpuMgr.Generic_GetProcAddress(moduleHandle, "_error");

			// Get function pointers to module init and term methods
			IntPtr initPtr = CpuMgr.Generic_GetProcAddress(moduleHandle, "module_init");
			IntPtr termPtr = CpuMgr.Generic_GetProcAddress(moduleHandle, "module_term");

            // Get function pointers to the module specific memory functions
			IntPtr getTotalUsedPtr = CpuMgr.Generic_GetProcAddress(moduleHandle, "dynmem_totalused");
			IntPtr scrubPtr = CpuMgr.Generic_GetProcAddress(moduleHandle, "dynmem_scrub");

			// Create delegates from the function pointers
			ModuleInitDelegate moduleInit = (initPtr != IntPtr.Zero) ? (ModuleInitDelegate)Marshal.GetDelegateForFunctionPointer
				(initPtr, typeof(ModuleInitDelegate)) : null;

			ModuleTermDelegate moduleTerm = (termPtr != IntPtr.Zero) ? (ModuleTermDelegate)Marshal.GetDelegateForFunctionPointer
				(termPtr, typeof(ModuleTermDelegate)) : null;

			GetTotalUsedSizeDelegate getTotalUsed = (getTotalUsedPtr != IntPtr.Zero) ? (GetTotalUsedSizeDelegate)Marshal.GetDelegateForFunctionPointer
				(getTotalUsedPtr, typeof(GetTotalUsedSizeDelegate)) : null;

			ScrubDelegate scrub = (scrubPtr != IntPtr.Zero) ? (ScrubDelegate)Marshal.GetDelegateForFunctionPointer
				(scrubPtr, typeof(ScrubDelegate)) : null;

			// Init runs before the memory hooks are installed and before the module is recorded,
			// so GetModule with this name still throws while init is running.
			CallModuleInitFunction(moduleInit);
			
			// The manager holds a single scrub and a single getTotalUsed hook, so each module that
			// exports them replaces the hooks installed before it; modules without them leave the
			// current hooks in place.
			if (scrub != null)
				dynamicMemoryMgr.scrub = scrub;
			if (getTotalUsed != null)
				dynamicMemoryMgr.getTotalUsed = getTotalUsed;

            // Both maps are written only after init returns, so an exception from init leaves no
            // record of this module.
            moduleLookup[moduleName] = moduleHandle;
			modules[moduleHandle] = new ModuleInfo() { moduleName = moduleName, path = moduleFileName, moduleHandle = moduleHandle, moduleInit = moduleInit, moduleTerm = moduleTerm, errorPtr = errorPtr, scrub = scrub };
		}

        /// <summary>
        /// Asks the native interface for the host parameter struct, copies it into an unmanaged
        /// block of Marshal.SizeOf bytes, passes that pointer to init, then frees it, so the block
        /// is only valid during the init call; a null delegate skips all of this.
        /// </summary>
        private static void CallModuleInitFunction(ModuleInitDelegate moduleInit)
        {
            if (moduleInit != null)
            {
                // Call module init
                object hostprivParams = CpuMgr.Engine.NativeInterface.InitHost();
                int structSize = Marshal.SizeOf(hostprivParams);
                IntPtr hostprivParamsPtr = Marshal.AllocHGlobal(structSize);
                Marshal.StructureToPtr(hostprivParams, hostprivParamsPtr, false);
                moduleInit(hostprivParamsPtr, IntPtr.Zero, 0);
                Marshal.FreeHGlobal(hostprivParamsPtr);
            }
        }

        /// <summary>
        /// A name that is already loaded returns true at once without reading the assembly.
        /// Example: module "m" on a 64-bit process in double mode on Unix reads resource "m.64D.sz"
        /// and writes "m.64D.so" to the intermediate directory, overwriting any existing file
        /// because of FileMode.Create.
        /// </summary>
        public bool LoadModuleFromAssembly(Assembly assembly, string moduleName)
        {
            if (moduleLookup.ContainsKey(moduleName))
                return true;


            string extension, zipped_extension, arch;
			GetArchitectureAndExtension(out extension, out zipped_extension, out arch);
            string path = Path.Combine(RuntimeSystem.GetIntermediateDir(), moduleName + arch + extension);

            // Read the module from the assemblies embedded binary resource section
            using (var inStream = assembly.GetManifestResourceStream(moduleName + arch + zipped_extension))
            {
                if (inStream == null)
                {
                    // A missing resource usually means no binary was embedded for this pointer
                    // size, scalar type and platform combination.
                    throw new ApplicationException(String.Format("Cannot load native library {0}: the binary was probably not compiled for the current platform!", Path.GetFileName(path)));
                }

                using (var outStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    // The library file is written in full and closed before LoadModule opens it
                    // below.
                    CpuMgr.DecompressData(inStream, outStream);
                    outStream.Close();

                    inStream.Close();
                }
            }

            LoadModule(path, moduleName);
            return true;
        }

		private void GetArchitectureAndExtension(out string @extension, out string zipped_extension, out string arch)
        {
            // The tag comes from pointer size (4 bytes gives ".32", otherwise ".64"), with "D"
            // appended in double mode, e.g. ".64D".
            arch = (Marshal.SizeOf(typeof(IntPtr)) == 4) ? ".32" : ".64";
            if (runtimeSettings.TypeEnvironment.ScalarType == Quasar.TypeSystem.ScalarTypes.Double)
                arch += "D";

            // MacOS and Unix have their own extensions; every other platform falls through to the
            // .dll pair.
            switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.MacOS:
					extension = ".dylib";
					zipped_extension = ".dyliz";
					break;
				case RuntimeSystem.Platforms.Unix:
					extension = ".so";
					zipped_extension = ".sz";
					break;
				default:
					extension = ".dll";
					zipped_extension = ".dlz";
					break;
			}
		}


		/// <summary>
		/// An unknown name does nothing. The order matters: cached pointers are removed and
		/// module_term runs while the library is still mapped, then the hooks are cleared, the
		/// library is freed, and both map entries are removed.
		/// </summary>
		public void UnloadModule(string moduleName)
		{
            IntPtr module;
            if (moduleLookup.TryGetValue(moduleName, out module))
            {
                ModuleInfo moduleInfo = modules[module];

                // Remove cached functions from cache
                foreach (var func in moduleInfo.cachedFunctions.Values)
                {
                    FastMethodInvoker.Uncache(func.ptr);
                }

                // Call module term
                if (moduleInfo.moduleTerm != null)
                {
                    moduleInfo.moduleTerm();
                }

                // Both hooks are reset to null whichever module installed them.
                dynamicMemoryMgr.getTotalUsed = null;
                dynamicMemoryMgr.scrub = null;

				// Unload library
				CpuMgr.Generic_FreeLibrary(module);

                modules.Remove(module);
                moduleLookup.Remove(moduleName);
            }
		}

		/// <summary>
		/// Tries up to three symbols in order, "_" + name, then the bare name, then name + "_cpu",
		/// and caches the first non-zero pointer; if all three miss it throws. Indexing modules
		/// throws KeyNotFoundException for a handle that was never loaded.
		/// </summary>
		private unsafe NativeCpuFunction GetModuleFunction(IntPtr module, string funcName)
		{
			ModuleInfo moduleInfo = modules[module];
			NativeCpuFunction cpuFunc;
			if (moduleInfo.cachedFunctions.TryGetValue(funcName, out cpuFunc))
				return cpuFunc;
			IntPtr funPtr = CpuMgr.Generic_GetProcAddress(module, "_" + funcName);
            if (funPtr == IntPtr.Zero)
            {
                funPtr = CpuMgr.Generic_GetProcAddress(module, funcName);
                if (funPtr == IntPtr.Zero)
                {
                    funPtr = CpuMgr.Generic_GetProcAddress(module, funcName + "_cpu");     // test with the _cpu suffix,... this might yield a transfer function for a CUDA kernel (normal modules usually don't define function with the _cpu suffix) 
                    if (funPtr == IntPtr.Zero)
                        throw new InvalidOperationException(String.Format("Unexpected error - function '{0}' not found in CPU module '{1}'!", funcName, moduleInfo.moduleName));
                }
            }

			cpuFunc = new NativeCpuFunction(moduleInfo, funcName, funPtr);
			moduleInfo.cachedFunctions[funcName] = cpuFunc;
			return cpuFunc;
		}

		/// <summary>
		/// Throws through GetModule when the name is not loaded, before any symbol lookup.
		/// </summary>
		private NativeCpuFunction GetModuleFunction(string moduleName, string functionName)
		{
			return GetModuleFunction(GetModule(moduleName), functionName);
		}

        /// <summary>
        /// Gets a function pointer to a compiled module function in the specified module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="functionName">Name of the function.</param>
        /// <returns></returns>
        public NativeCpuFunction GetModuleDeviceFunction(string moduleName, string functionName)
        {
            return GetModuleFunction(moduleName, functionName);
        }

		/// <summary>
		/// The pointer it yields is IntPtr.Zero for modules that do not export "_error".
		/// </summary>
		private void GetModuleErrorPointer(string moduleName, out IntPtr errorPtr)
		{
			ModuleInfo moduleInfo = modules[GetModule(moduleName)];
			errorPtr = moduleInfo.errorPtr;
		}

		/// <summary>
		/// The shared name-to-handle lookup; a missing name gives InvalidOperationException instead
		/// of a zero handle.
		/// </summary>
		private IntPtr GetModule(string moduleName)
		{
			IntPtr module;
            if (!moduleLookup.TryGetValue(moduleName, out module))
                throw new InvalidOperationException(String.Format("CPU module '{0}' is currently not loaded!", moduleName));
			return module;
		}
		

		internal unsafe CpuDynKernelMemoryMgr DynKernelMemoryMgr
		{
			get { return dynamicMemoryMgr; }
		}

		public bool IsDynamicMemoryPointer(IntPtr ptr)
		{
			return dynamicMemoryMgr.IsValidPointer(ptr);
		}

		/// <summary>
		/// True only for a pointer that is inside dynamic kernel memory but not yet registered with
		/// the manager.
		/// </summary>
		public bool IsUnregisteredDynamicMemoryPointer(IntPtr ptr)
		{
			return dynamicMemoryMgr.IsValidPointer(ptr) && !dynamicMemoryMgr.IsRegistered(ptr);
		}

        //
        // GENERIC BUILT IN FUNCTIONS
        //
        #region generic built in functions


        [Category("Built-in functions"), Description(@"Function: randseed

Sets the random seed for the random generator

Usage:
: function [] = randseed([seed])

Parameters:
seed - (optional) The seed (a 32-bit integer) to initialize the
random generator.

Notes:
* For parallel random generators, the seed of each generator is
initialized by generating a pseudo-random number sequence first
on the CPU with the specified seed.
* When no seed is specified, a time-dependent seed is selected.
Note that this seed is obtained from the system clock, which has
a limited resolution. Therefore, calling randseed() twice within
short time intervals may not have any effect.
")]
        [Function(flags = BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects, isVariadic = true, maxArguments = 1)]
        public QValue randseed(QValue[] args)
		{
			// Two or more arguments raise an error; one argument is converted to int as the seed,
			// and none passes null to Math2.RandomSeed.
			if (args.Length >= 2) CoreLibrary.error(@"(randseed) expects at most 1 argument!");
			if (args.Length >= 1) Math2.RandomSeed(args[0].ToInt()); else Math2.RandomSeed(null);
			return QValue.Empty;
		}

        [Category("Built-in functions"), Description(@"Function: gpu_count

Returns the number of GPUs currently active in the current configuration

Usage:
: function num_gpus = gpu_count()

Notes:
   See Quick Reference manual for instructions on how to use the multi-GPU functionality.")]
        [Function(flags = BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects, maxArguments = 0)]
        public QValue gpu_count(QValue[] args)
        {
            // Returns 0 through the int-to-QValue conversion, so CPU-only code sees no GPUs.
            if (args.Length > 0) CoreLibrary.error(@"(gpu_count) expects 0 arguments!");
            return 0; // A CPU engine is not a GPU
        }

        [Category("Built-in functions"), Description(@"Function: gpu_feature

Returns the requested device attribute

Usage:
: function [] = gpu_feature(attribute : string)

Supported attributes:
num_sm: the number of multi-processors of the GPU
cuda_arch: the CUDA architecture (sm) of the GPU, for example 750
cuda_ver: the CUDA version (11.6 -> 116)
max_reg_per_block: the maximum number of registers per block the GPU supports
max_shared_mem_per_block: the maximum amount of shared memory per block
max_shared_mem_per_sm: the maximum amount of shared memory per multi-processor
max_constant_memory: the maximum amount of constant memory that can be used by a kerne
warp_size: the size of one warp (typically: 32)
max_threads_per_block: the maximum number of threads per block for launching one kernel
max_warps_per_sm: the maximum number of warps that can run concurrently on one multi-processor
max_blocks_per_sm: the maximum number of blocks that can run concurrently on one multi-processor
clock_rate: the GPU clock frequency (in Hz)
tensor_core_support: indicates whether the GPU has tensor core support
has_integrated_memory: indicates whether the GPU has an integrated memory (e.g., Tegra GPUs)
")]
        [Function(flags = BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.HasSideEffects, maxArguments = 1)]
        public QValue gpu_feature(QValue[] args)
        {
            // The argument count is checked, but any attribute returns 0.
            if (args.Length != 1) CoreLibrary.error(@"(gpu_feature) expects 1 argument!");
            return 0; // A CPU engine is not a GPU
        }

        #endregion


		static Dictionary<Type, Func<Array, object>> _makeVecX_jitcache = new Dictionary<Type, Func<Array, object>>();

        /// <summary>
        /// GC.GetTotalMemory(false) reads the managed heap size without forcing a collection; both
        /// dynamic-memory figures come from the manager, the used one through its getTotalUsed
        /// path.
        /// </summary>
        public Statistics GetStatistics()
		{
            return new Statistics()
                {
                    MemUsageCurrent = GC.GetTotalMemory(false),
                    DynamicKernelMemTotal = dynamicMemoryMgr.TotalMemory,
                    DynamicKernelMemAllocated = dynamicMemoryMgr.GetTotalUsed()
                };
        }

        public ProfilerBase Profiler
        {
            get { return profiler; }
        }

        /// <summary>
        /// Each call returns a new, independent timer.
        /// </summary>
        public QEventTimer CreateEventTimer()
        {
            return new QEventTimer();
        }

        public struct Statistics
        {
            /// <summary>
            /// Filled from GC.GetTotalMemory, so it counts bytes of managed heap.
            /// </summary>
            public System.Int64 MemUsageCurrent;
            public System.Int64 DynamicKernelMemAllocated;
            public System.Int64 DynamicKernelMemTotal;
        }
    }
}
