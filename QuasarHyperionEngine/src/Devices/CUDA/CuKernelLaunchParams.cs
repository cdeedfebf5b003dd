/*
 * Packs the arguments of one CUDA kernel launch into a pinned 1024-byte buffer, one SetArg call at
 * a time, and keeps grid, block and shared-memory settings beside it. Each SetArg aligns the
 * running offset for its value, writes the value's bytes there and advances the offset, so calls
 * must come in the kernel's parameter order; _args also remembers each value by index.
 * BeginReadParams hands the buffer address and the bytes written to the launcher, and
 * EndReadParams resets the offset and unpins the buffer. Texture, surface and constant-memory
 * arguments are bound on the module separately, and device error codes are turned into messages.
 */
using Quasar.Computations;
using Quasar.HyperionEngine.DataStructures;
using Quasar.TypeSystem;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using System;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Computations.Math;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    internal sealed class CuKernelLaunchParams : IKernelLaunchParams
    {
        /// <summary>
        /// Record of a device-side error: the pointer and byte count of the affected target plus
        /// the code that GetErrorDescription turns into text.
        /// </summary>
        public struct ErrorArgs
        {
            public CUdeviceptr target;
            public int target_bytes;
            public ErrorCodes code;
        }

        /// <summary>
        /// Numeric values follow declaration order from 0 (OutOfBounds is 1, DynMemInvalidState is
        /// 9), so inserting a member shifts every later code.
        /// </summary>
        public enum ErrorCodes
        {
            None = 0, OutOfBounds, Overflow, UserError, NanOrInf, NaN, AssertionFailed,
            DynMemBlockSizeTooLarge, DynMemOutOfMemory, DynMemInvalidState
        }

        private readonly CuComputeKernel _kernel;
        private readonly CuDevice _device;
        private readonly CuComputationUnit _unit;
        internal readonly FunctionDescriptor functionDescriptor;
        /// <summary>
        /// Structure passed as argument 0, remembered by SetArg(int, HyStruct).
        /// </summary>
        private HyStruct closureArgs;
        /// <summary>
        /// Scalar width from the device's type environment; it decides how the double and Complex
        /// overloads encode real values.
        /// </summary>
        private readonly ScalarTypes scalarType;
        private object[] _args;
        /// <summary>
        /// Argument bytes; they stay pinned from construction until EndReadParams so that argPtr
        /// remains valid while SetArg writes through it.
        /// </summary>
        private byte[] _data;
        private GCHandle _handle;
        private IntPtr argPtr;
        /// <summary>
        /// Bytes of _data filled so far; BeginReadParams also reports this value as the size.
        /// </summary>
        private int offset;
        /// <summary>
        /// Running byte position inside the module's constant memory used by SetArgConstMem; it
        /// only grows.
        /// </summary>
        private int _constMemOffset;
        
        public CuKernelLaunchParams(CuDevice device, CuComputationUnit unit, CuComputeKernel kernel, FunctionDescriptor fd)
        {
            _device = device;
            _unit = unit;
            _kernel = kernel;
            this.functionDescriptor = fd;
            this.scalarType = device.RuntimeSettings.TypeEnvironment.ScalarType;
            _data = new byte[1024];
            // _args has 256 slots, indexed directly by argIndex.
            _args = new object[256];
            // Pinning keeps the garbage collector from moving _data, so the raw address taken next
            // can be written to by the unsafe SetArg overloads.
            _handle = GCHandle.Alloc(_data, GCHandleType.Pinned);
            argPtr = _handle.AddrOfPinnedObject();
        }

        public QValue[] retVals
        {
            get;
            internal set;
        }

        public CUfunction Function
        {
            get { return _kernel.Function; }
        }

        public IComputeKernel kernel
        {
            get { return _kernel; }
        }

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
        public int ndims { get { return functionDescriptor.ndims; } }
        /// <summary>
        /// Null means no explicit shared-memory size; the value is passed as is to the occupancy
        /// calculation.
        /// </summary>
        public int? sharedMemSize { get; set; }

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
        /// Real scalars are encoded at the configured precision: Single narrows to a 4-byte float,
        /// Double keeps 8 bytes and Half converts to HalfFloat; any other scalar type throws before
        /// anything is written to the buffer.
        /// </summary>
        public unsafe void SetArg(int argIndex, double value)
        {
            _args[argIndex] = value;
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    offset = Utils.AlignOffset(offset, 4);
                    *(float*)(argPtr + offset).ToPointer() = (float)value;
                    offset += 4;
                    break;
                case ScalarTypes.Double:
                    offset = Utils.AlignOffset(offset, 8);
                    *(double*)(argPtr + offset).ToPointer() = value;
                    offset += 8;
                    break;
                case ScalarTypes.Half:
                    offset = Utils.AlignOffset(offset, sizeof(HalfFloat));
                    *(HalfFloat*)(argPtr + offset).ToPointer() = (HalfFloat)value;
                    offset += sizeof(HalfFloat);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public unsafe void SetArg(int argIndex, int value)
        {
            _args[argIndex] = value;
            offset = Utils.AlignOffset(offset, 4);
            *(int*)(argPtr + offset).ToPointer() = value;
            offset += 4;
        }

        /// <summary>
        /// Writes re and then im back to back at the configured precision; with Double the pair
        /// takes 16 bytes, with im 8 bytes after re, and the pair is aligned only to the element
        /// width.
        /// </summary>
        public unsafe void SetArg(int argIndex, Quasar.Computations.Math.Complex value)
        {
            _args[argIndex] = value;
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    offset = Utils.AlignOffset(offset, 4);
                    *(float*)(argPtr + offset).ToPointer() = (float)value.re;
                    *(float*)(argPtr + offset + 4).ToPointer() = (float)value.im;
                    offset += 8;
                    break;
                case ScalarTypes.Double:
                    offset = Utils.AlignOffset(offset, 8); 
                    *(double*)(argPtr + offset).ToPointer() = value.re;
                    *(double*)(argPtr + offset + 8).ToPointer() = value.im;
                    offset += 16;
                    break;
                case ScalarTypes.Half:
                    offset = Utils.AlignOffset(offset, sizeof(HalfFloat));
                    *(HalfFloat*)(argPtr + offset).ToPointer() = (HalfFloat)value.re;
                    *(HalfFloat*)(argPtr + offset + sizeof(HalfFloat)).ToPointer() = (HalfFloat)value.im;
                    offset += 2 * sizeof(HalfFloat);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Resolves an object to its device address in this device's pool; a null unified pointer
        /// becomes a zero device pointer, otherwise the chunk must be a CuMemChunk, which adds the
        /// unified offset to its base.
        /// </summary>
        private CUdeviceptr GetRawPtr(IPinnableObject obj)
        {
            var ptr = obj.GetUnifiedPointer(_device.DevicePool);
            return ptr.IsNull ? new CUdeviceptr() : ((CuMemChunk)ptr.chunk).GetPointer(ptr.offset);
        }

        /// <summary>
        /// A matrix is passed as its device pointer followed by one 4-byte int per dimension, so 3
        /// dims add 12 bytes after the pointer; the offset is then realigned to pointer size so the
        /// next argument starts on a pointer boundary.
        /// </summary>
        public unsafe void SetArg(int argIndex, int[] dims, Matrix value)
        {
            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
            var ptr = GetRawPtr((IPinnableObject)value);
            _args[argIndex] = ptr;
            *(CUdeviceptr*)(argPtr + offset).ToPointer() = ptr;
            offset += sizeof(CUdeviceptr);

            for (int i = 0; i < dims.Length; i++)
            {
                *(int*)(argPtr + offset).ToPointer() = dims[i];
                offset += 4;
            }

            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
        }

        /// <summary>
        /// Same layout as the Matrix overload; _args ends up holding the device pointer, not the
        /// matrix.
        /// </summary>
        public unsafe void SetArg(int argIndex, int[] dims, ComplexMatrix value)
        {
            _args[argIndex] = value;
            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
            var ptr = GetRawPtr((IPinnableObject)value);
            _args[argIndex] = ptr;
            *(CUdeviceptr*)(argPtr + offset).ToPointer() = ptr;
            offset += sizeof(CUdeviceptr);

            for (int i = 0; i < dims.Length; i++)
            {
                *(int*)(argPtr + offset).ToPointer() = dims[i];
                offset += 4;
            }

            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
        }

        /// <summary>
        /// Two- and four-element vectors are aligned to their full size, like CUDA's float2 and
        /// float4: length 2 aligns to 8, length 4 to 16, and any other length, including 3, to 4.
        /// </summary>
        public void SetArg(int argIndex, float[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 8 : ((value.Length == 4) ? 16 : 4);
            offset = Utils.AlignOffset(offset, align);
            Marshal.Copy(value, 0, argPtr + offset, value.Length);
            offset += value.Length * 4;
        }

        /// <summary>
        /// A length-2 vector aligns to 16; every other length, including 4, aligns to 8.
        /// </summary>
        public void SetArg(int argIndex, double[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 16 : 8;
            offset = Utils.AlignOffset(offset, align);
            Marshal.Copy(value, 0, argPtr + offset, value.Length);
            offset += value.Length * 8;
        }

        /// <summary>
        /// Half vectors align to 4 for length 2, to 8 for length 4 and to 2 otherwise; the copy
        /// goes through a fixed pointer.
        /// </summary>
        public void SetArg(int argIndex, HalfFloat[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 4 : ((value.Length == 4) ? 8 : 2);
            offset = Utils.AlignOffset(offset, align);
            unsafe
            {
                fixed (HalfFloat* ptr = value)
                    Quasar.Computations.Unsafe.UnsafeCopyMemory(argPtr + offset, new IntPtr(ptr), value.Length * sizeof(HalfFloat));
            }
            offset += value.Length * 2;
        }

        public void SetArg(int argIndex, int[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 8 : ((value.Length == 4) ? 16 : 4);
            offset = Utils.AlignOffset(offset, align);
            Marshal.Copy(value, 0, argPtr + offset, value.Length);
            offset += value.Length * 4;
        }

        /// <summary>
        /// Byte vectors align to 2 or 4 for lengths 2 and 4, otherwise to 1.
        /// </summary>
        public void SetArg(int argIndex, byte[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 2 : ((value.Length == 4) ? 4 : 1);
            offset = Utils.AlignOffset(offset, align);
            Marshal.Copy(value, 0, argPtr + offset, value.Length);
            offset += value.Length;
        }

        public void SetArg(int argIndex, short[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 4 : ((value.Length == 4) ? 8 : 2);
            offset = Utils.AlignOffset(offset, align);
            Marshal.Copy(value, 0, argPtr + offset, value.Length);
            offset += value.Length * 2;
        }

        /// <summary>
        /// Same rule as the double overload: length 2 aligns to 16, anything else to 8.
        /// </summary>
        public void SetArg(int argIndex, long[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 2) ? 16 : 8;
            offset = Utils.AlignOffset(offset, align);
            Marshal.Copy(value, 0, argPtr + offset, value.Length);
            offset += value.Length * 8;
        }

        /// <summary>
        /// These overloads share CopyVectorArg, which applies the full-size rule by element width;
        /// a ushort[4], for example, is 8 bytes and aligns to 8.
        /// </summary>
        public void SetArg(int argIndex, sbyte[] value) { CopyVectorArg(argIndex, value, 1); }
        public void SetArg(int argIndex, ushort[] value) { CopyVectorArg(argIndex, value, 2); }
        public void SetArg(int argIndex, uint[] value) { CopyVectorArg(argIndex, value, 4); }
        public void SetArg(int argIndex, ulong[] value) { CopyVectorArg(argIndex, value, 8); }
        public void SetArg(int argIndex, HalfFltComplex[] value) { CopyVectorArg(argIndex, value, 4); }

        /// <summary>
        /// Copies a vector argument into the argument buffer. Vectors of 2 and 4 elements are
        /// aligned to their full size, others to their element size (as for int[] above).
        /// </summary>
        private void CopyVectorArg(int argIndex, Array value, int elemSize)
        {
            _args[argIndex] = value;
            int bytes = value.Length * elemSize;
            offset = Utils.AlignOffset(offset, (value.Length == 2 || value.Length == 4) ? bytes : elemSize);
            // The array is pinned only for the copy and is released in finally even if the copy
            // throws.
            var gch = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                Quasar.Computations.Unsafe.UnsafeCopyMemory(argPtr + offset, gch.AddrOfPinnedObject(), bytes);
            }
            finally
            {
                gch.Free();
            }
            offset += bytes;
        }

        /// <summary>
        /// A single FltComplex aligns to 8 and longer arrays align to 4; all sizeof(FltComplex)
        /// bytes of each element are copied.
        /// </summary>
        public void SetArg(int argIndex, FltComplex[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 1) ? 8 : 4;
            offset = Utils.AlignOffset(offset, align);
            unsafe
            {
                fixed (FltComplex* ptr = value)
                    Quasar.Computations.Unsafe.UnsafeCopyMemory(argPtr + offset, new IntPtr(ptr), value.Length * sizeof(FltComplex));
                offset += value.Length * sizeof(FltComplex);
            }
        }

        /// <summary>
        /// Likewise, a single double Complex aligns to 16 and arrays align to 8.
        /// </summary>
        public void SetArg(int argIndex, Quasar.Computations.Math.Complex[] value)
        {
            _args[argIndex] = value;
            int align = (value.Length == 1) ? 16 : 8;
            offset = Utils.AlignOffset(offset, align);
            unsafe
            {
                fixed (Quasar.Computations.Math.Complex* ptr = value)
                    Quasar.Computations.Unsafe.UnsafeCopyMemory(argPtr + offset, new IntPtr(ptr), value.Length * sizeof(Quasar.Computations.Math.Complex));
                offset += value.Length * sizeof(Quasar.Computations.Math.Complex);
            }
        }

        /// <summary>
        /// CuDevice converts the unified pointer to a raw device address, which is packed as one
        /// pointer-sized argument.
        /// </summary>
        public unsafe void SetArg(int argIndex, UnifiedPtr value)
        {
            var raw = CuDevice.UnifiedPointerToRaw(value);
            _args[argIndex] = raw;
            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
            *(CUdeviceptr*)(argPtr + offset).ToPointer() = raw;
            offset += sizeof(CUdeviceptr);
        }

        public void SetArg(int argIndex, QValue param)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The type parameter is not consulted: obj goes through Convert.ToInt32 and is packed as a
        /// 4-byte int, so fractional values are rounded and values outside the int range throw.
        /// </summary>
        public void SetArg(int argIndex, object obj, Type type)
        {
            SetArg(argIndex, Convert.ToInt32(obj));
        }

        /// <summary>
        /// A null structure is passed as a zero pointer; the structure given as argument 0 is also
        /// kept in closureArgs.
        /// </summary>
        public unsafe void SetArg(int argIndex, HyStruct structPtr)
        {
            var ptr = structPtr == null ? new CUdeviceptr() : GetRawPtr(structPtr);
            _args[argIndex] = ptr;
            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
            *(CUdeviceptr*)(argPtr + offset).ToPointer() = ptr;
            offset += sizeof(CUdeviceptr);
            if (argIndex == 0)
                closureArgs = structPtr;
        }

        public CUdeviceptr GetDevicePtr(QLambdaExpression expr)
        {
            return _device.GetDevicePtr(expr);
        }

        /// <summary>
        /// A lambda takes two consecutive pointers, the device function pointer first and then the
        /// closure pointer, which is zero when there is no closure; one alignment is enough because
        /// the first pointer leaves the offset pointer-aligned.
        /// </summary>
        public unsafe void SetArg(int argIndex, QLambdaExpression lambdaExpr)
        {
            _args[argIndex] = lambdaExpr;
            offset = Utils.AlignOffset(offset, sizeof(CUdeviceptr));
            var closureArgPtr = lambdaExpr.closure == null ? new CUdeviceptr() : GetRawPtr((IPinnableObject)lambdaExpr.closure);
            *(CUdeviceptr*)(argPtr + offset).ToPointer() = GetDevicePtr(lambdaExpr);
            offset += sizeof(CUdeviceptr);
            *(CUdeviceptr*)(argPtr + offset).ToPointer() = closureArgPtr;
            offset += sizeof(CUdeviceptr);
        }

        /// <summary>
        /// Does nothing; the packed size comes from the running offset instead.
        /// </summary>
        public void SetArgCount(int count)
        {
        }

        /// <summary>
        /// Threads per block are the product of the block dims and the block count is the product
        /// of the grid dims; for example, 16x16x1 blocks on a 64x64x1 grid give 256 threads and
        /// 4096 blocks.
        /// </summary>
        public void CalculateOccupancy(out float occupancy, out int maxBlocksPerSM)
        {
            ((CuComputationUnit)targetUnit).CalculateOccupancy(_kernel, sharedMemSize, blkdim1 * blkdim2 * blkdim3, griddim1 * griddim2 * griddim3,
                out occupancy, out maxBlocksPerSM);
        }

        /// <summary>
        /// Binds a matrix argument to the module texture named after the kernel and argument, after
        /// checking the matrix shape against the first unit's hardware limits, then sets the
        /// filter, address mode, format and backing array from the access flags.
        /// </summary>
        public void SetArgTextureParams(string argName, AccessModifiers access, IPinnableObject pinnable, DeviceMemoryPool dmp, int numDims)
        {
            var cuda = _device.cuda;
            // For prime functions the '__prime' suffix is cut before the symbol is built, so
            // kernel 'blur__prime' with argument 'img' looks up 'blur_img'.
            string funcName = kernel.IsPrimeFunction 
                ? kernel.Name.Substring(0, kernel.Name.Length - "__prime".Length) 
                : kernel.Name;
            // Selects the device before the driver calls that follow.
            _device.Select();
            string symbol = string.Format("{0}_{1}", funcName, argName);
            var texture = cuda.GetModuleTexture((CUmodule)_kernel.Module, symbol);
            // hwtex_2c takes precedence over hwtex_4c when both are set, and with neither a single
            // channel is used; filtering is linear unless hwtex_nearest is given.
            int numChannels = access.HasFlag(AccessModifiers.hwtex_2c) ? 2 : (access.HasFlag(AccessModifiers.hwtex_4c) ? 4 : 1);
            CUFilterMode filterMode = access.HasFlag(AccessModifiers.hwtex_nearest) ? CUFilterMode.Point : CUFilterMode.Linear;
            CUAddressMode addressMode = CUAddressMode.Border;
            
            // pinnable must be a HyMatrix here; any other type fails the cast. numDims values
            // other than 1 to 3 skip the shape checks.
            var matrix = (HyMatrix)pinnable;
            switch (numDims)
            {
                case 1:
                    // 1D limits are checked against the total element count.
                    int maxDim1 = ((CuComputationUnit)_device.Units.First()).maxTexture1DDim;
                    if (matrix.numel > maxDim1)
                        throw new ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - dimensions exceed the maximum allowable for hardware texture mapping '{2}'!",
                            kernel.Name, argName, maxDim1));
                    break;
                case 2:
                    var maxDim2 = ((CuComputationUnit)_device.Units.First()).maxTexture2DDims;
                    int pitchAlign = ((CuComputationUnit)_device.Units.First()).texturePitchAlignment;
                    if (matrix.dim1 > maxDim2[0] || matrix.dim2 > maxDim2[1])
                        throw new ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - dimensions exceed the maximum allowable for hardware texture mapping '{2}x{3}'!",
                            kernel.Name, argName, maxDim2[0], maxDim2[1]));
                    // Bitmask test that a row of dim2*ElemSize bytes is a multiple of pitchAlign,
                    // which holds when pitchAlign is a power of two: 100 four-byte elements make
                    // 400 bytes, and 400 & 31 = 16, so an alignment of 32 throws.
                    if ((matrix.dim2 * matrix.ElemSize & (pitchAlign - 1)) > 0)
                        throw new ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - pitch alignment mismatch. For hardware texture mapping, the data dimensions should be a multiple of {2}!",
                            kernel.Name, argName, pitchAlign));
                    break;
                case 3:
                    var maxDim3 = ((CuComputationUnit)_device.Units.First()).maxTexture3DDims;
                    if (matrix.dim1 > maxDim3[0] || matrix.dim2 > maxDim3[1] || matrix.dim3 > maxDim3[2])
                        throw new ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - dimensions exceed the maximum allowable for hardware texture mapping '{2}x{3}x{4}'!",
                            kernel.Name, argName, maxDim3[0], maxDim3[1], maxDim3[2]));
                    // A 3D texture also rejects a singleton third dimension.
                    if (matrix.dim3 == 1)
                        throw new ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - third dimension needs to be non-singleton for texture mapping (got '{2}x{3}x{4}')!",
                            kernel.Name, argName, matrix.dim1, matrix.dim2, matrix.dim3));
                    break;
            }

            // The address mode stays Border unless the clamped flag is set without circular, which
            // selects Clamp.
            if (access.HasFlag(AccessModifiers.circular)) addressMode = CUAddressMode.Border;
            else if (access.HasFlag(AccessModifiers.clamped)) addressMode = CUAddressMode.Clamp;
            else if (access.HasFlag(AccessModifiers.mirror)) addressMode = CUAddressMode.Border;
            
            var pinned = pinnable.GetUnifiedPointer(dmp);
            // The unified pointer for dmp must lie in a TextureChunk, which supplies the CUDA
            // array and its element format.
            var chunk = (CuTextureMemoryMgr.TextureChunk)pinned.chunk;
            cuda.SetTextureFilterMode(texture, filterMode);
            // The address mode is set per dimension, with one call for each of numDims.
            for (int i = 0; i < numDims; i++)
                cuda.SetTextureAddressMode(texture, i, addressMode);
            cuda.SetTextureFlags(texture, 0);
            cuda.SetTextureFormat(texture, chunk.ArrayFormat, numChannels);
            // With nocopy set, no array is bound to the texture.
            if (!access.HasFlag(AccessModifiers.nocopy))
                cuda.SetTextureArray(texture, chunk.Array);
            // Without the out flag, the same array is also bound to the surface 'surf_' plus the
            // symbol, and this is refused when 16-bit float textures are enabled.
            if (!access.HasFlag(AccessModifiers.@out))
            {
                if (_device.RuntimeSettings.UseHW16bitFloatTextures)
                    throw new InvalidOperationException("CUDA surface writes are currently only allowed on 32-bit HW textures. You may want to disable the run-time setting for 16-bit float textures.");
                var surface = cuda.GetModuleSurface((CUmodule)_kernel.Module, "surf_" + symbol);
                cuda.SetSurfaceArray(surface, chunk.Array);
            }
        }

        /// <summary>
        /// Places the argument's marshalled bytes at the next free position in the module's
        /// constant memory and copies them there device to device; for example, with 60000 bytes
        /// already used, an 8192-byte argument exceeds a 65536-byte limit and throws before
        /// anything is copied.
        /// </summary>
        public void SetArgConstMem(string argName, IPinnableObject pinnable, DeviceMemoryPool dmp)
        {
            long size;
            ((IPinnable)pinnable).QueryMarshalSize(dmp.id_first, out size);
            if (_constMemOffset + size > _unit.maxConstantMemory)
                throw new InvalidOperationException(string.Format("parallel_do: not enough constant memory available for parameter '{0}'!", argName));
            var cuda = _device.cuda;
            // The destination is taken before the offset advances, so constant-memory arguments
            // are laid out back to back in call order.
            CUdeviceptr devPtr = _kernel.Module.ConstantMemPtr + (long)_constMemOffset;
            _constMemOffset += Math2.LongToInt(size);
            cuda.CopyDeviceToDevice(GetRawPtr(pinnable), devPtr, (SizeT)size);
        }

        /// <summary>
        /// size is the number of packed bytes, that is, the current offset, so call this after the
        /// last SetArg.
        /// </summary>
        public void BeginReadParams(out IntPtr ptr, out int size)
        {
            ptr = argPtr;
            size = offset;
        }

        /// <summary>
        /// Unpins the buffer and clears argPtr, so no SetArg or BeginReadParams may follow on this
        /// object.
        /// </summary>
        public void EndReadParams()
        {
            argPtr = IntPtr.Zero;
            offset = 0;
            _handle.Free();
        }

        /// <summary>
        /// Maps a device-reported code to a message; None and codes outside the enum fall through
        /// to 'unspecified error' with the number, so 12 gives 'unspecified error: 12'.
        /// </summary>
        private string GetErrorDescription(ErrorArgs error)
        {
            switch (error.code)
            {
                // general runtime errors
                case ErrorCodes.OutOfBounds:
                    return "index out of bounds detected";
                case ErrorCodes.Overflow:
                    return "integer overflow detected";
                case ErrorCodes.UserError:
                    return "error from user-code";
                case ErrorCodes.NanOrInf:
                    return "NaN (Not a number) or Inf (Infinite) value detected";
                case ErrorCodes.NaN:
                    return "NaN (Not a number) value detected";
                case ErrorCodes.AssertionFailed:
                    return "assertion failed";
                // dynamic memory errors
                case ErrorCodes.DynMemBlockSizeTooLarge:
                    return "the requested data dimensions for dynamic allocation were too large";
                case ErrorCodes.DynMemOutOfMemory:
                    return "not sufficient memory in the dynamic memory pool";
                case ErrorCodes.DynMemInvalidState:
                    return "the GPU dynamic memory system entered an invalid state";
            }
            return string.Format("unspecified error: {0}", (int)error.code);
        }
    }
}
