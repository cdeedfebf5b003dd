/*
 * Collects the arguments for one native call of a compiled CPU function into the args array, and
 * afterwards turns the native error record into a readable exception. Callers fill slots with the
 * SetArg overloads. Each overload converts a managed value into a blittable form: scalars are
 * narrowed to the runtime scalar type, small arrays become fixed vector structs, and matrices and
 * structs become raw host pointers into pinned device-pool memory. SetArgCount must come after the
 * grid and block sizes are set, because it derives the thread count and writes the trailing launch
 * slots from them. CheckErrors runs after the call and maps a faulting address back to an argument
 * name by searching args and the closure kept from slot 0.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Quasar.Computations;
using Quasar.TypeSystem;
using static Quasar.TypeSystem.BuiltinTypes;
using Math = System.Math;
using Quasar.HyperionEngine.DataStructures;
using Quasar.Computations.Runtime.Dynamic;
using static Quasar.Computations.Runtime.Dynamic.FastMethodInvoker;
using Quasar.Computations.Math;

namespace Quasar.HyperionEngine.Devices.CPU
{
    sealed class CpuKernelLaunchParams : IKernelLaunchParams
    {
        /// <summary>
        /// Filled by a raw pointer cast from the module's error record in CheckErrors, so the field
        /// order and types decide which native bytes land in which field.
        /// </summary>
        private struct ErrorArgs
        {
            /// <summary>
            /// Address that triggered the error. For user errors and failed assertions it points to
            /// an ANSI message string instead. Zero means no target was recorded.
            /// </summary>
            public IntPtr target;
            public int target_bytes;
            public ErrorCodes code;
        }

        /// <summary>
        /// Compared with the integer code read from native memory, so each member's position fixes
        /// its value: None is 0 and the rest count up from 1.
        /// </summary>
        private enum ErrorCodes
        {
            None = 0,
            OutOfBounds,
            Overflow,
            UserError,
            NanOrInf,
            NaN,
            AssertionFailed,
            DynMemBlockSizeTooLarge,
            DynMemOutOfMemory,
            DynMemInvalidState
        }

        private readonly CpuComputeKernel _kernel;
        private readonly CpuDevice _device;
        private readonly CpuComputationUnit _unit;

        // scalar type used
        private readonly ScalarTypes scalarType;
        // closure arguments are gathered in this structure
        private HyStruct closureArgs = null;

        /// <summary>
        /// Its inArgs supply the parameter names reported by CheckErrors, shifted by one because
        /// slot 0 holds the closure.
        /// </summary>
        internal readonly FunctionDescriptor functionDescriptor;
        internal readonly FastInvokeHandler nativeMethod;

        internal readonly object[] args;
        /// <summary>
        /// Index last recorded by CheckIndex in DEBUG builds; SetArgCount resets it to -1.
        /// </summary>
        private int lastIndex = -1;
        /// <summary>
        /// Worker thread count sent to native code. It stays 1 until SetArgCount computes it for a
        /// kernel function, and CalculateOccupancy reads it.
        /// </summary>
        private int numThreads = 1;

        public CpuKernelLaunchParams(CpuDevice device, CpuComputationUnit unit, CpuComputeKernel kernel, FunctionDescriptor fd)
        {
            TypeEnvironment env = device.RuntimeSettings.TypeEnvironment;
            // Slot layout: index 0 holds the closure pointer, then one slot per input argument.
            // Kernel functions add three trailing slots for grid size, block size and thread
            // count. With two inputs, a kernel uses slots 0 to 5 and a host function uses slots 0
            // to 2.
            int offset = fd.functionType == FunctionTypes.KernelFunction ? 4 : 1;

            // set kernel parameters
            _device = device;
            _kernel = kernel;
            _unit = unit;
            this.scalarType = env.ScalarType;
            // Sized once here, and every SetArg writes into this fixed array, so an index past
            // offset + inArgs.Length - 1 throws.
            this.args = new object[offset + fd.inArgs.Length];
            this.functionDescriptor = fd;
            this.nativeMethod = FastMethodInvoker.GetPInvokeMethod(fd, _kernel.Pointer, env);
        }

        #region Public members

        public QValue[] retVals { get; internal set; }

        public IComputeKernel kernel { get { return _kernel; } }

        public IComputationUnit targetUnit
        {
            get { return _unit; }
        }

        public int griddim1 { get; set; }


        public int griddim2 { get; set; }


        public int griddim3 { get; set; }


        public int blkdim1 { get; set; }


        public int blkdim2 { get; set; }


        public int blkdim3 { get; set; }

        public int ndims
        {
            get { return functionDescriptor.ndims; }
        }
        
        public int? sharedMemSize { get; set; }

        public FunctionTypes FunctionType
        {
            get { return functionDescriptor.functionType; }
        }
       
        #endregion

        #region Arguments 

        public void SetGridDims(int griddim1, int griddim2, int griddim3)
        {
            this.griddim1 = griddim1;
            this.griddim2 = griddim2;
            this.griddim3 = griddim3;
        }


        public void SetBlockDims(int blkdim1, int blkdim2, int blkdim3)
        {
            this.blkdim1 = blkdim1;
            this.blkdim2 = blkdim2;
            this.blkdim3 = blkdim3;
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method unless DEBUG is defined, so in
        /// other builds lastIndex is not updated through it.
        /// </summary>
        [Conditional("DEBUG")]
        void CheckIndex(int argIndex)
        {
            lastIndex = argIndex;
        }

        /// <summary>
        /// Stores a real scalar in the width the runtime is configured for. Under Single, 0.1 is
        /// stored as the nearest float, so the native side receives the narrowed value. Any other
        /// scalar type throws before the slot changes.
        /// </summary>
        public void SetArg(int argIndex, double value)
        {
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    args[argIndex] = (float)value; break;
                case ScalarTypes.Double:
                    args[argIndex] = value; break;
                case ScalarTypes.Half:
                    args[argIndex] = (HalfFloat)value; break;
                default:
                    throw new NotSupportedException();
            }
        }


        public void SetArg(int argIndex, int value)
        {
            args[argIndex] = value;
        }


        /// <summary>
        /// Conversion follows Convert.ChangeType, so an object that cannot be converted to the
        /// given type throws instead of being stored.
        /// </summary>
        public void SetArg(int argIndex, object obj, Type type)
        {
            args[argIndex] = Convert.ChangeType(obj, type);
        }


        /// <summary>
        /// Same width choice as the real overload, applied to complex values through the FltComplex
        /// and HalfFltComplex conversions.
        /// </summary>
        public void SetArg(int argIndex, Complex value)
        {
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    args[argIndex] = (FltComplex)value; break;
                case ScalarTypes.Double:
                    args[argIndex] = value; break;
                case ScalarTypes.Half:
                    args[argIndex] = (HalfFltComplex)value; break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Turns a pinned managed object into a host address. The unified pointer's chunk is
        /// treated as shared host memory (CpuMemChunk is one such chunk), and the pointer's offset
        /// is added to the chunk's aligned base. An object that does not implement IPinnableObject
        /// fails the cast.
        /// </summary>
        IntPtr GetRaw(object pinnable)
        {
            var ptr = ((IPinnableObject)pinnable).GetUnifiedPointer(_device.DevicePool);
            return ((ISharedHostMemChunk)ptr.chunk).GetPointer(ptr.offset);
        }

        /// <summary>
        /// Builds an integer vector struct of type T from dims, treating T as a run of 4-byte ints.
        /// If T has room for more ints than dims holds, the extra slots are set to 1. For example,
        /// a T with room for 5 ints and dims {2,3,4,5} gets 1 in its fifth slot.
        /// </summary>
        static T MakeIVecX<T>(int[] array) where T : struct
        {
            int xsize = Marshal.SizeOf(typeof(T)) / 4;
            if (array.Length < xsize)
            {
                int[] tmp = new int[xsize];
                Array.Copy(array, tmp, array.Length);
                for (int i = array.Length; i < xsize; i++)
                    tmp[i] = 1;
                array = tmp;
            }
            // A boxed default instance is pinned so Marshal.Copy can write the ints straight into
            // it. The value is unboxed before the handle is freed.
            var gch = GCHandle.Alloc(Activator.CreateInstance<T>(), GCHandleType.Pinned);
            Marshal.Copy(array, 0, gch.AddrOfPinnedObject(), array.Length);
            T val = (T)gch.Target;
            gch.Free();
            return val;
        }

        /// <summary>
        /// Passes a real matrix as a host pointer plus its extents, with dims.Length choosing the
        /// struct. For dims {3,4} this stores a MarshallableMatrix with dim1 = 3 and dim2 = 4. One
        /// to three dims use named fields, four to sixteen pack the extents into an ivecN, and zero
        /// or more than sixteen throw.
        /// </summary>
        public void SetArg(int argIndex, int[] dims, Quasar.Computations.Math.Matrix value)
        {
            switch (dims.Length)
            {
                case 1: args[argIndex] = new MarshallableVector { ptr = GetRaw(value), dim1 = dims[0] }; break;
                case 2: args[argIndex] = new MarshallableMatrix { ptr = GetRaw(value), dim1 = dims[0], dim2 = dims[1] }; break;
                case 3: args[argIndex] = new MarshallableCube { ptr = GetRaw(value), dim1 = dims[0], dim2 = dims[1], dim3 = dims[2] }; break;
                case 4: args[argIndex] = new MarshallableCube4 { ptr = GetRaw(value), dims = MakeIVecX<ivec4>(dims) }; break;
                case 5: args[argIndex] = new MarshallableCube5 { ptr = GetRaw(value), dims = MakeIVecX<ivec5>(dims) }; break;
                case 6: args[argIndex] = new MarshallableCube6 { ptr = GetRaw(value), dims = MakeIVecX<ivec6>(dims) }; break;
                case 7: args[argIndex] = new MarshallableCube7 { ptr = GetRaw(value), dims = MakeIVecX<ivec7>(dims) }; break;
                case 8: args[argIndex] = new MarshallableCube8 { ptr = GetRaw(value), dims = MakeIVecX<ivec8>(dims) }; break;
                case 9: args[argIndex] = new MarshallableCube9 { ptr = GetRaw(value), dims = MakeIVecX<ivec9>(dims) }; break;
                case 10: args[argIndex] = new MarshallableCube10 { ptr = GetRaw(value), dims = MakeIVecX<ivec10>(dims) }; break;
                case 11: args[argIndex] = new MarshallableCube11 { ptr = GetRaw(value), dims = MakeIVecX<ivec11>(dims) }; break;
                case 12: args[argIndex] = new MarshallableCube12 { ptr = GetRaw(value), dims = MakeIVecX<ivec12>(dims) }; break;
                case 13: args[argIndex] = new MarshallableCube13 { ptr = GetRaw(value), dims = MakeIVecX<ivec13>(dims) }; break;
                case 14: args[argIndex] = new MarshallableCube14 { ptr = GetRaw(value), dims = MakeIVecX<ivec14>(dims) }; break;
                case 15: args[argIndex] = new MarshallableCube15 { ptr = GetRaw(value), dims = MakeIVecX<ivec15>(dims) }; break;
                case 16: args[argIndex] = new MarshallableCube16 { ptr = GetRaw(value), dims = MakeIVecX<ivec16>(dims) }; break;
                default:
                    throw new NotSupportedException("CPU engine: dimensions > 16 are currently not supported.");
            }
        }

        /// <summary>
        /// Same dispatch by dims.Length as the real-matrix overload; only the element type of the
        /// pointed-to data differs.
        /// </summary>
        public void SetArg(int argIndex, int[] dims, Quasar.Computations.Math.ComplexMatrix value)
        {
            switch (dims.Length)
            {
                case 1: args[argIndex] = new MarshallableVector { ptr = GetRaw(value), dim1 = dims[0] }; break;
                case 2: args[argIndex] = new MarshallableMatrix { ptr = GetRaw(value), dim1 = dims[0], dim2 = dims[1] }; break;
                case 3: args[argIndex] = new MarshallableCube { ptr = GetRaw(value), dim1 = dims[0], dim2 = dims[1], dim3 = dims[2] }; break;
                case 4: args[argIndex] = new MarshallableCube4 { ptr = GetRaw(value), dims = MakeIVecX<ivec4>(dims) }; break;
                case 5: args[argIndex] = new MarshallableCube5 { ptr = GetRaw(value), dims = MakeIVecX<ivec5>(dims) }; break;
                case 6: args[argIndex] = new MarshallableCube6 { ptr = GetRaw(value), dims = MakeIVecX<ivec6>(dims) }; break;
                case 7: args[argIndex] = new MarshallableCube7 { ptr = GetRaw(value), dims = MakeIVecX<ivec7>(dims) }; break;
                case 8: args[argIndex] = new MarshallableCube8 { ptr = GetRaw(value), dims = MakeIVecX<ivec8>(dims) }; break;
                case 9: args[argIndex] = new MarshallableCube9 { ptr = GetRaw(value), dims = MakeIVecX<ivec9>(dims) }; break;
                case 10: args[argIndex] = new MarshallableCube10 { ptr = GetRaw(value), dims = MakeIVecX<ivec10>(dims) }; break;
                case 11: args[argIndex] = new MarshallableCube11 { ptr = GetRaw(value), dims = MakeIVecX<ivec11>(dims) }; break;
                case 12: args[argIndex] = new MarshallableCube12 { ptr = GetRaw(value), dims = MakeIVecX<ivec12>(dims) }; break;
                case 13: args[argIndex] = new MarshallableCube13 { ptr = GetRaw(value), dims = MakeIVecX<ivec13>(dims) }; break;
                case 14: args[argIndex] = new MarshallableCube14 { ptr = GetRaw(value), dims = MakeIVecX<ivec14>(dims) }; break;
                case 15: args[argIndex] = new MarshallableCube15 { ptr = GetRaw(value), dims = MakeIVecX<ivec15>(dims) }; break;
                case 16: args[argIndex] = new MarshallableCube16 { ptr = GetRaw(value), dims = MakeIVecX<ivec16>(dims) }; break;
                default:
                    throw new NotSupportedException("CPU engine: dimensions > 16 are currently not supported.");
            }
        }

        public void SetArg(int argIndex, int[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, sbyte[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, byte[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, short[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, ushort[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, uint[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, long[] value) { SetVectorArg(argIndex, value); }
        public void SetArg(int argIndex, ulong[] value) { SetVectorArg(argIndex, value); }

        /// <summary>
        /// Passes an integer vector by value, as the vector struct of its element type and length.
        /// </summary>
        void SetVectorArg<T>(int argIndex, T[] value) where T : struct
        {
            // The vector struct type is looked up from the element type and the array's length.
            Type vecTy = BuiltinTypes.GetVectorType(typeof(T), value.Length);
            // Pinned so PtrToStructure can read the elements as one struct. The finally block
            // releases the pin even if marshalling throws.
            var gch = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                args[argIndex] = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), vecTy);
            }
            finally
            {
                gch.Free();
            }
        }

        /// <summary>
        /// An n-element array selects vecFloat[n - 1] and is read in place as that struct, and the
        /// struct copy is stored. The overloads below repeat this pattern for the other element
        /// types.
        /// </summary>
        public unsafe void SetArg(int argIndex, float[] value)
        {
            Type vecTy = BuiltinTypes.vecFloat[value.Length - 1];
            fixed (float* p = value)
                args[argIndex] = Marshal.PtrToStructure((IntPtr)p, vecTy);
        }

        public unsafe void SetArg(int argIndex, double[] value)
        {
            Type vecTy = BuiltinTypes.vecDouble[value.Length - 1];
            fixed (double* p = value)
                args[argIndex] = Marshal.PtrToStructure((IntPtr)p, vecTy);
        }

        public unsafe void SetArg(int argIndex, HalfFloat[] value)
        {
            Type vecTy = BuiltinTypes.vecHalf[value.Length - 1];
            fixed (HalfFloat* p = value)
                args[argIndex] = Marshal.PtrToStructure((IntPtr)p, vecTy);
        }

        public unsafe void SetArg(int argIndex, FltComplex[] value)
        {
            Type vecTy = BuiltinTypes.vecFltComplex[value.Length - 1];
            fixed (FltComplex* p = value)
                args[argIndex] = Marshal.PtrToStructure((IntPtr)p, vecTy);
        }

        public unsafe void SetArg(int argIndex, HalfFltComplex[] value)
        {
            Type vecTy = BuiltinTypes.vecHalfFltComplex[value.Length - 1];
            fixed (HalfFltComplex* p = value)
                args[argIndex] = Marshal.PtrToStructure((IntPtr)p, vecTy);
        }

        public unsafe void SetArg(int argIndex, Complex[] value)
        {
            Type vecTy = BuiltinTypes.vecComplex[value.Length - 1];
            fixed (Complex* p = value)
                args[argIndex] = Marshal.PtrToStructure((IntPtr)p, vecTy);
        }

        /// <summary>
        /// A null unified pointer becomes IntPtr.Zero; any other is converted by the device to a
        /// host address.
        /// </summary>
        public void SetArg(int argIndex, UnifiedPtr value)
        {
            var ptr = value.IsNull ? IntPtr.Zero : CpuDevice.UnifiedPointerToRaw(value);
            args[argIndex] = ptr;
        }

        /// <summary>
        /// The device's native interface chooses the marshalled form of the wrapped value.
        /// </summary>
        public void SetArg(int argIndex, QValue param)
        {
            args[argIndex] = _device.NativeInterface.MarshalObjValue(param);
        }

        /// <summary>
        /// Passes the struct as a host pointer, or zero when it is null. When written to slot 0 it
        /// is also kept as closureArgs, which CheckErrors searches field by field when a faulting
        /// address matches no argument slot.
        /// </summary>
        public void SetArg(int argIndex, HyStruct structPtr)
        {
            IntPtr ptr;
            if (structPtr == null)
                ptr = IntPtr.Zero;
            else
                ptr = GetRaw(structPtr);
            args[argIndex] = ptr;

            if (argIndex == 0)
                this.closureArgs = structPtr;
        }

        /// <summary>
        /// The native side receives the function pointer for the lambda together with its closure's
        /// host address, which is zero when the lambda has no closure.
        /// </summary>
        public void SetArg(int argIndex, QLambdaExpression lambdaExpr)
        {
            args[argIndex] = new MarshallableLambdaExpr
            {
                ptr = _device.GetFunctionPointerForLambda(lambdaExpr),
                closurePtr = lambdaExpr.closure == null ? IntPtr.Zero : GetRaw(lambdaExpr.closure)
            };
        }

        /// <summary>
        /// Must run after SetGridDims and SetBlockDims, because the trailing launch slots and
        /// numThreads are taken from the dimension properties at this point.
        /// </summary>
        public void SetArgCount(int count)
        {
            int expectedCount;

            switch (FunctionType)
            {
                case FunctionTypes.KernelFunction:
                    {
                        // Example: a 64x32x1 grid (2048) and a 16x16x1 block (256) with
                        // MaxThreadsPerBlock 8 give 8 threads. A 16x16x1 grid (256) drops to 1
                        // thread.
                        int totalGridSize = griddim1 * griddim2 * griddim3;
                        int totalBlockSize = blkdim1 * blkdim2 * blkdim3;

                        // calculate the workload per physical thread
                        // we assume that the threads which represent the sequential loop are fully utilized
                        numThreads = Math.Min(_device.MaxThreadsPerBlock, totalBlockSize);

                        // if the workload is very small, no benefit from multithreading
                        if (totalGridSize < 1024)
                            numThreads = 1;

                        // The trailing slots start after the closure and input slots. With two
                        // inputs, args has 6 entries and the launch data goes to slots 3, 4 and 5.
                        expectedCount = args.Length - 3;

                        //P/invoke requires these arguments to have the exact kernel thread configuration used for compilation
                        args[expectedCount] = new ivec3 { a = griddim2, b = griddim1, c = griddim3 };
                        // Both vectors store the first two extents swapped: a receives dimension 2
                        // and b receives dimension 1.
                        args[expectedCount + 1] = new ivec3 { a = blkdim2, b = blkdim1, c = blkdim3 };
                        args[expectedCount + 2] = numThreads;
                        break;
                    }
                // Host functions (async_do) have no trailing thread configuration.
                case FunctionTypes.HostFunction: expectedCount = args.Length; break;
                default:
                    throw new NotSupportedException();
            }

            // Clears the debug index so the next round of SetArg calls starts fresh.
            lastIndex = -1;
        }

        /// <summary>
        /// Occupancy is the thread count as a percentage of MaxThreadsPerBlock; for example, 4 of
        /// 16 gives 25. Blocks per processor is always reported as 1.
        /// </summary>
        public void CalculateOccupancy(out float occupancy, out int maxBlocksPerSM)
        {
            occupancy = 100f * numThreads / _device.MaxThreadsPerBlock;
            maxBlocksPerSM = 1;
        }

        public void SetArgTextureParams(string argName, Quasar.TypeSystem.AccessModifiers accessModifiers, IPinnableObject pinnable, Quasar.HyperionEngine.MemoryResourceMgr.DeviceMemoryPool dmp, int numDims)
        {
            throw new NotSupportedException(); //NEVER intented to be called
        }

        public void SetArgConstMem(string argName, IPinnableObject pinnable, Quasar.HyperionEngine.MemoryResourceMgr.DeviceMemoryPool dmp)
        {
            //Nothing to do here, CPU has no constant memory
        }

        #endregion

        #region Error handling

        /// <summary>
        /// A code outside the named cases falls to the default text, which carries the raw number,
        /// so every value read from native memory still gets a description.
        /// </summary>
        private string GetErrorDescription(ErrorArgs error)
        {
            string err_desc;
            switch (error.code)
            {
                case ErrorCodes.OutOfBounds: err_desc = "index out of bounds detected"; break;
                case ErrorCodes.Overflow: err_desc = "integer overflow detected"; break;
                case ErrorCodes.UserError: err_desc = "error from user-code"; break;
                case ErrorCodes.NanOrInf: err_desc = "NaN (Not a number) or Inf (Infinite) value detected"; break;
                case ErrorCodes.NaN: err_desc = "NaN (Not a number) value detected"; break;
                case ErrorCodes.AssertionFailed: err_desc = "assertion failed"; break;
                case ErrorCodes.DynMemBlockSizeTooLarge: err_desc = "the requested data dimensions for dynamic allocation were too large"; break;
                case ErrorCodes.DynMemOutOfMemory: err_desc = "not sufficient memory in the dynamic memory pool"; break;
                case ErrorCodes.DynMemInvalidState: err_desc = "the CPU dynamic memory system entered an invalid state"; break;
                default: err_desc = string.Format("unspecified error: {0}", (int)error.code); break;
            }
            return err_desc;
        }

        /// <summary>
        /// Reads the module's native error record after a call. It returns at once if the module
        /// has no record, and it does nothing if no target address is set and error_signal is
        /// false. Otherwise it builds a name and a description and reports them.
        /// </summary>
        public unsafe void CheckErrors(bool error_signal)
        {
            IntPtr error_ptr = _kernel.Module.errorStructPtr;
            if (error_ptr == IntPtr.Zero)
                return;

            // Copied out by value, so resetting the native record later does not change what is
            // reported.
            ErrorArgs error = *((ErrorArgs*)error_ptr.ToPointer());
            if (error.target != IntPtr.Zero || error_signal)
            {
                string tgt_name, errorDesc;
                if (error.target != IntPtr.Zero)
                {
                    // For these two codes the target is a message string, so it is printed as text
                    // instead of being matched against arguments.
                    if (error.code == ErrorCodes.UserError || error.code == ErrorCodes.AssertionFailed)
                    {
                        tgt_name = Marshal.PtrToStringAnsi(error.target);
                    }
                    else
                    {
                        bool hit_var = false;
                        // Name used when the address belongs to none of the checked slots or
                        // closure fields.
                        tgt_name = "shared/local memory/closure variables";
                        for (int i = 0; i < args.Length; i++)
                        {
                            IntPtr test_ptr;
                            // Only raw pointers and one- to three-dimensional matrix structs are
                            // compared; every other slot type is skipped.
                            if (args[i] is IntPtr)
                                test_ptr = (IntPtr)args[i];
                            else if (args[i] is MarshallableVector)
                                test_ptr = ((MarshallableVector)args[i]).ptr;
                            else if (args[i] is MarshallableMatrix)
                                test_ptr = ((MarshallableMatrix)args[i]).ptr;
                            else if (args[i] is MarshallableCube)
                                test_ptr = ((MarshallableCube)args[i]).ptr;
                            else
                                continue;

                            if (test_ptr == error.target)
                            {
                                // Slot 0 holds the closure pointer, so slot i maps to input
                                // argument i - 1.
                                tgt_name = (i == 0) ? "closure variables" : functionDescriptor.inArgs[i - 1].name;
                                hit_var = true;
                                break;
                            }
                        }

                        // Second pass: compares the target with the host address of each pinned
                        // closure field.
                        if (!hit_var && closureArgs != null)
                        {
                            var dmp = _device.DevicePool;
                            var engine = ComputationEngine.Current;
                            foreach (var field in closureArgs.TypeInfo.GetTypedObjectInfo().fields.Keys)
                            {
                                // Each value fetched here is released on both the match and the
                                // no-match path, so the reference counts stay balanced.
                                QValue value = closureArgs.GetValue(engine, field);
                                IPinnableObject mem = value.value as IPinnableObject;
                                if (mem != null && mem.IsPinned(dmp))
                                {
                                    if (CpuDevice.UnifiedPointerToRaw(mem.GetUnifiedPointer(dmp)) == error.target)
                                    {
                                        tgt_name = field;
                                        hit_var = true;
                                        Release(value); //decrement reference counter or free up memory
                                        break;
                                    }
                                }
                                Release(value); //decrement reference counter or free up memory
                            }
                        }
                    }
                    errorDesc = GetErrorDescription(error);
                }
                else
                {
                    tgt_name = "unknown";
                    errorDesc = "Error could not be identified, but most likely an out of bounds access";
                }

                // Reporting runs through RuntimeSystem.Invoke. The handler prints in red and
                // restores gray, zeroes the native record so the next check starts clean, then
                // throws so the interpreter sees the failure.
                RuntimeSystem.Invoke(new EventHandler((a, b) =>
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    CoreLibrary.StdOut.WriteLine("(parallel_do) {0} - {1}: {2}", functionDescriptor.name, errorDesc, tgt_name);
                    Console.ForegroundColor = ConsoleColor.Gray;

                    Marshal.StructureToPtr(new ErrorArgs(), error_ptr, false);

                    //signal to interpreter
                    throw new InvalidOperationException(string.Format("(native function call) {0} - {1}: {2}",
                                functionDescriptor.name, errorDesc, tgt_name));
                }));
            }
        }

        /// <summary>
        /// Values that are not reference counted are left untouched.
        /// </summary>
        void Release(QValue value)
        {
            IRefCountable item = value.value as IRefCountable;
            if (item != null)
                item.Release();
        }

        #endregion
    }
}
