using System;
using System.Linq;
#if NVIDIA_CUDA_NET
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Compiler;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using InteropServices = System.Runtime.InteropServices;

namespace  Quasar.Computations.CUDA
{
    public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
    {
        // ---------------------------------------------
        // ---------------------------------------------
        #region Core library functions

        /// <summary>
        /// <para> parallel_do Execute parallel computations using CUDA (or the CPU engine as fallback). </para>
        /// <para> *** </para>
        /// <para> USAGE: Execute a kernel function out of a (one/two/three) dimensional grid. </para>
        /// <para> parallel_do(x, f) - where x is either of (N, [N_1, N_2], [N_1, ... N_3]) </para>
        /// <para> and f is a kernel function (i.e. a function declared with the kernel qualifier) </para>
        /// <para> parallel_do(x, a1, a2, a3, ..., f) - here a1, a2, ... define the </para>
        /// <para>                        input arguments for the kernel function </para>
        /// <para> Matrices that are used inside kernel functions are implicitly passed on to </para>
        /// <para> the device (no need for sending explicitly) </para>
        /// </summary>
        [Function]
        public unsafe QValue ParallelDo(params QValue[] args)
        {
            QValue kernel = args[args.Length - 1];
            QValue argObj1 = args[0];
            int num_args = args.Length - 2;

            int paramOffset = 0;

            int nx, ny, nz;

            int bx = 0, by = 0, bz = 0;
            int maxBlockSize = 0;

            bool autoselectBlockSize = false;

            switch (argObj1.type)
            {
                case QValue.Types.QVT_MATRIX:
                    CuMatrix dimMat = (CuMatrix)argObj1.value;
                    dimMat.BeginRead();
                    float[] dims = ((float[])Quasar.Computations.Math.GenericTypes.Cast(dimMat.raw, typeof(float)));

                    int size_ndims = (dimMat.numdims == 1 && dimMat.dim2 == 1 && dimMat.numel > 1)
                            ? 2 : dimMat.numdims;

                    if (size_ndims == 1 && dimMat.dim1 == 1)
                    {
                        nx = (int)dims[0];
                        ny = dimMat.numel > 1 ? (int)dims[1] : 1;
                        nz = dimMat.numel > 2 ? (int)dims[2] : 1;
                    }
                    else if (size_ndims == 2)
                    {
                        nx = (int)dims[0];
                        ny = dimMat.dim2 > 1 ? (int)dims[1] : 1;
                        nz = dimMat.dim2 > 2 ? (int)dims[2] : 1;
                        bx = (int)dims[dimMat.dim2];
                        by = dimMat.dim2 > 1 ? (int)dims[dimMat.dim2 + 1] : 1;
                        bz = dimMat.dim2 > 2 ? (int)dims[dimMat.dim2 + 2] : 1;
                        autoselectBlockSize = true;
                    }
                    else
                    {
                        throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
                    }
                    break;
                case QValue.Types.QVT_SCALAR:
                    nx = 1;
                    ny = System.Convert.ToInt32(argObj1.value);
                    nz = 1;
                    break;
                default:
                    throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
            }

            if (nx < 0 || ny < 0 || nz < 0)
                throw new InvalidOperationException(string.Format("(parallel_do) one of the loop dimensions is negative (got {0}x{1}x{2})!", nx, ny, nz));

            QLambdaExpression kernel_function = kernel.value as QLambdaExpression;
            if (kernel_function == null || kernel_function.functionDescriptor == null ||
                kernel_function.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                throw new InvalidOperationException("(parallel_do) Kernel function expected! " +
                    "Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");

            FunctionDescriptor descr = kernel_function.functionDescriptor;
            if ((descr.platformTargets & PlatformTargets.NVidia_CUDA) == 0)
                return cpuEngine.ParallelDo(args);

            if (descr.inArgs.Length != num_args)
                throw new InvalidOperationException(string.Format("parallel_do: invalid number of input arguments, " +
                        "{0} arguments expected!", 2 + descr.inArgs.Length));

            if ((descr.flags & FunctionFlags.RowVectorKernel) > 0 && ny == 1)
            {
                if (nx > 1)
                {
                    Math2.Swap(ref nx, ref ny); Math2.Swap(ref bx, ref by);
                }
                else if (nz > 1)
                {
                    Math2.Swap(ref nz, ref ny); Math2.Swap(ref bz, ref by);
                }
            }
            else if ((descr.flags & FunctionFlags.ColVectorKernel) > 0 && nx == 1)
            {
                Math2.Swap(ref nx, ref nz); Math2.Swap(ref bx, ref bz);
            }

            int total_size = (nx * ny * nz);
            if (total_size == 0)
            {
                if (descr.outArgs.Length > 0 && kernel_function.closure != null)
                    throw new InvalidOperationException(string.Format("(parallel_do) One of the dimensions [{0},{1},{2}] is zero!", nx, ny, nz));
                else
                    return QValue.Empty;
            }

            CuRuntimeAPI.Target sched = CuRuntimeAPI.Target.@default;

            CuRuntimeAPI.SchedulingParams cuSchedParams = runtimeAPI.GetSchedulingParams();
            FunctionInfo singleBlockFunction = null;
            int[] primeParams = null;

            if (descr.platformTargets == 0 || (descr.platformTargets & (PlatformTargets.NVidia_CUDA | PlatformTargets.Generic_OpenCL | PlatformTargets.AMD_OpenCL | PlatformTargets.ARM_OpenCL)) > 0)
            {
                if (cuSchedParams != null)
                {
                    switch (cuSchedParams.mode)
                    {
                        case CuRuntimeAPI.SchedulingModes.gpu:
                            sched = CuRuntimeAPI.Target.gpu;
                            break;
                        case CuRuntimeAPI.SchedulingModes.cpu:
                            sched = CuRuntimeAPI.Target.cpu;
                            break;
                    }
                }

                if ((descr.platformTargets & PlatformTargets.CPU) == 0)
                {
                    sched = CuRuntimeAPI.Target.gpu;
                }
                if (sched != CuRuntimeAPI.Target.cpu)
                {
                    LoadBalancer(args, ref nx, ref ny, ref nz, ref bx, ref by, ref bz, total_size, descr,
                        ref sched, out singleBlockFunction, out primeParams, out maxBlockSize);
                }
            }
            else
            {
                sched = CuRuntimeAPI.Target.cpu;
            }

            if (sched == CuRuntimeAPI.Target.cpu)
                return cpuEngine.ParallelDo(args);

            CuMatrix mat;
            CuComplexMatrix cmat;
            int constantMemoryUsed = 0;

            CuCommand command = CreateCommand();
            try
            {
                if (primeParams != null && (descr.flags & FunctionFlags.NoPrimeFunction) == 0)
                {
                    command.functionInfo = GetModuleFunction(descr.declaring_module, descr.symbol_name + "__prime");
                    if (!autoselectBlockSize)
                    {
                        maxBlockSize = Math2.NextPow2(command.functionInfo.maxThreadsPerBlock);
                        CalculateBlockShape(this, maxBlockSize, (descr.flags & FunctionFlags.UseSharedMemory) > 0,
                            nx, ny, nz, descr.ndims, out bx, out by, out bz);
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        command.SetParameter(paramOffset++, i == 0 ? ParamTypes.Int4 : ParamTypes.Int, i < primeParams.Length ? primeParams[i] : 1);
                    }
                }
                else
                {
                    command.functionInfo = singleBlockFunction;
                }

                if ((descr.flags & FunctionFlags.UseSharedMemory) > 0)
                    command.SharedMemorySize = descr.sharedMemSize;
                else
                    command.SharedMemorySize = null;

                if ((descr.flags & FunctionFlags.UseDynamicMemory) > 0)
                {
                    dynamicMemoryMgr.Update(null);
                }

                if ((((descr.flags & FunctionFlags.UseCTGridSynchronization) > 0) && !supportsCooperativeKernelLaunch) ||
                     (((descr.flags & FunctionFlags.UseCTMultiGridSynchronization) > 0) && !supportsCooperativeKernelMultiDeviceLaunch))
                    throw new InvalidOperationException(string.Format("(parallel_do) Execution of `{0}` requires cooperative kernel launching which is only available in TCC driver mode! " +
                        "(see Quick Reference Manual, section on cooperative groups)", descr.name));

                if (kernel_function.closure == null)
                {
                    command.SetParameter(paramOffset++, ParamTypes.IntPtr, default(CUdeviceptr));
                }
                else
                {
                    IPinnableObject mappedClosure = (IPinnableObject)kernel_function.closure;

                    command.Add(CuPin.Get(mappedClosure, descr.outArgs.Length > 0));
                    command.SetParameter(paramOffset++, ParamTypes.IntPtr, mappedClosure.deviceptr);
                }

                for (int i = 0; i < descr.inArgs.Length; i++)
                {
                    ArgumentDecl decl = descr.inArgs[i];
                    QValue var = args[i + 1];

                    IPinnableObject devicevar = var.value as IPinnableObject;
                    CuLockModes lockMode = CuLockModes.DeviceMemory;

                    // -------------
                    // check type
                    if (decl.type != null && !var.CompliesWithTypeSpec(decl.type))
                    {
                        if (!(var.type == QValue.Types.QVT_MATRIX && ((decl.typeId == KTypeId.vec) || (decl.typeId == KTypeId.vecX))))
                            if (!(var.type == QValue.Types.QVT_CELLMATRIX && decl.typeId == KTypeId.vec))
                                if (!(var.type == QValue.Types.QVT_COMPLEXMATRIX && (decl.typeId == KTypeId.cvec || decl.typeId == KTypeId.cvecX)))
                                    throw new ArgumentException(
                                        string.Format("(parallel_do) {0}: argument '{1}' should have type '{2}' (got: '{3}')!", descr.name, decl.name, decl.type.ToString(), var.TypeName));
                    }

                    if (decl.typeId == KTypeId.vecX || decl.typeId == KTypeId.ivecX || decl.typeId == KTypeId.cvecX)
                        if ((decl.type.access_modifier & AccessModifiers.@const) > 0)
                            devicevar = null;// -> this means it is passed by value


                    if (decl.type != null && ((decl.type.access_modifier & (TypeSystem.AccessModifiers.hwtex_any | TypeSystem.AccessModifiers.hwtex_any)) > 0))
                    {
                        // -------------------
                        // 1D/2D/3D texture mgmt
                        TypeSystem.AccessModifiers mods = decl.type.access_modifier;
                        int channels = ((mods & TypeSystem.AccessModifiers.hwtex_2c) > 0 ? 2 : ((mods & TypeSystem.AccessModifiers.hwtex_4c) > 0 ? 4 : 1));

                        switch (decl.type.max_dims)
                        {
                            case 1:
                                if (((CuMatrix)var.value).numel > maxTexture1DDim)
                                    throw new System.ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - dimensions exceed the maximum allowable for hardware texture mapping '{2}'!",
                                        descr.name, decl.name, maxTexture1DDim));
                                break;
                            case 2:
                                if (((CuMatrix)var.value).dim1 > maxTexture2DDims[0] || ((CuMatrix)var.value).dim2 > maxTexture2DDims[1])
                                    throw new System.ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - dimensions exceed the maximum allowable for hardware texture mapping '{2}x{3}'!",
                                        descr.name, decl.name, maxTexture2DDims[0], maxTexture2DDims[1]));
                                break;
                            case 3:
                                if (((CuMatrix)var.value).dim1 > maxTexture3DDims[0] || ((CuMatrix)var.value).dim2 > maxTexture3DDims[1] || ((CuMatrix)var.value).dim3 > maxTexture3DDims[2])
                                    throw new System.ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - dimensions exceed the maximum allowable for hardware texture mapping '{2}x{3}x{4}'!",
                                        descr.name, decl.name, maxTexture3DDims[0], maxTexture3DDims[1], maxTexture3DDims[2]));
                                if (((CuMatrix)var.value).dim3 == 1)
                                    throw new System.ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' - third dimension needs to be non-singleton for texture mapping (got '{2}x{3}x{4}')!",
                                        descr.name, decl.name, ((CuMatrix)var.value).dim1, ((CuMatrix)var.value).dim2, ((CuMatrix)var.value).dim3));
                                break;
                        }

                        ((CuMatrix)var.value).AllocateArrayMemory(channels);
                        lockMode = CuLockModes.TextureMemory;
                    }

                    if (devicevar != null)
                    {
                        command.Add(CuPin.Get(devicevar, CuPin.GetRWMode(decl.type.access_modifier), lockMode));
                    }
                    if (decl.type != null && ((decl.type.access_modifier & (TypeSystem.AccessModifiers.hwtex_any | TypeSystem.AccessModifiers.hwtex_any)) > 0))
                    {
                        CUtexref texref = GetModuleTexRef(descr.declaring_module, string.Format("{0}_{1}", descr.symbol_name, decl.name));

                        TypeSystem.AccessModifiers mods = decl.type.access_modifier;

                        CUAddressMode addr = CUAddressMode.CU_TR_ADDRESS_MODE_BORDER;
                        CUFilterMode filt = ((mods & TypeSystem.AccessModifiers.hwtex_nearest) > 0)
                            ? CUFilterMode.CU_TR_FILTER_MODE_POINT : CUFilterMode.CU_TR_FILTER_MODE_LINEAR;
                        int channels = ((mods & TypeSystem.AccessModifiers.hwtex_2c) > 0 ? 2 : ((mods & TypeSystem.AccessModifiers.hwtex_4c) > 0 ? 4 : 1));
                        if ((mods & TypeSystem.AccessModifiers.clamped) > 0)
                            addr = CUAddressMode.CU_TR_ADDRESS_MODE_BORDER;
                        else if ((mods & TypeSystem.AccessModifiers.mirror) > 0)
                            addr = CUAddressMode.CU_TR_ADDRESS_MODE_CLAMP;
                        else if ((mods & TypeSystem.AccessModifiers.circular) > 0)
                            addr = CUAddressMode.CU_TR_ADDRESS_MODE_BORDER;

                        if (var.type != QValue.Types.QVT_MATRIX)
                            throw new ArgumentException(string.Format("(parallel_do) {0}: argument '{1}' should be a vec/mat/cube in order to support hardware texture mapping!",
                                descr.name, decl.name));

                        CuMatrix matvar = (CuMatrix)var.value;

                        CUArrayFormat fmt = matvar.ArrayFormat;

                        cuda.SetTextureFilterMode(texref, filt);
                        for (int j = 0; j < decl.type.max_dims; j++)
                            cuda.SetTextureAddressMode(texref, j, addr);

                        if (decl.type.IsIntegerMatrixType)
                            cuda.SetTextureFlags(texref, 1u);
                        else
                            cuda.SetTextureFlags(texref, 0u);

                        cuda.SetTextureFormat(texref, fmt, channels);

                        if ((decl.type.access_modifier & AccessModifiers.nocopy) == 0)
                            cuda.SetTextureArray(texref, matvar.arrayptr);

                        if ((decl.type.access_modifier & AccessModifiers.@const) == 0)
                        {
                            if (runtimeSettings.UseHW16bitFloatTextures)
                                throw new InvalidOperationException("CUDA surface writes are currently only allowed on 32-bit HW textures. " +
                                    "You may want to disable the run-time setting for 16-bit float textures.");
                            CUsurfref surfref = GetModuleSurfaceRef(descr.declaring_module, string.Format("surf_{0}_{1}", descr.symbol_name, decl.name));
                            cuda.SetSurfaceArray(surfref, matvar.arrayptr);
                        }


                    }

                    // -------------
                    // -------------
                    // handle constant memory
                    if ((decl.type.access_modifier & TypeSystem.AccessModifiers.hwconst) > 0)
                    {
                        if (var.type == QValue.Types.QVT_MATRIX || var.type == QValue.Types.QVT_CELLMATRIX)
                        {
                            mat = (CuMatrix)var.value;
                            int size = mat.ElemSize;
                            if (constantMemoryUsed + (mat.numel * size) > MaxConstantMemory)
                                throw new InvalidOperationException(string.Format("parallel_do: cannot enough constant memory available for parameter '{0}'!", decl.name));
                            CUdeviceptr target = cuda.GetModuleGlobal(GetModule(descr.declaring_module), "const_mem") + constantMemoryUsed;
                            constantMemoryUsed += size * Math2.LongToInt(mat.numel);

                            using (CuCommand mcmd = CreateCommand(CuPin.Get(mat, false)))
                            {
                                mcmd.CopyDeviceToDevice(mat.deviceptr, target, (SizeT)(uint)(size * mat.numel));
                            }

                        }
                        else if (var.type == QValue.Types.QVT_COMPLEXMATRIX)
                        {
                            cmat = (CuComplexMatrix)var.value;
                            int size = cmat.ElemSize;
                            if (constantMemoryUsed + cmat.numel * size > MaxConstantMemory)
                                throw new InvalidOperationException(string.Format("parallel_do: cannot enough constant memory available for parameter '{0}'!", decl.name));
                            CUdeviceptr target = cuda.GetModuleGlobal(GetModule(descr.declaring_module), "const_mem") + constantMemoryUsed;
                            constantMemoryUsed += size * Math2.LongToInt(cmat.numel);

                            using (CuCommand mcmd = CreateCommand(CuPin.Get(cmat, false)))
                            {
                                mcmd.CopyDeviceToDevice(cmat.deviceptr, target, (SizeT)(uint)(size * cmat.numel));
                            }
                        }
                    }

                    switch (decl.typeId)
                    {
                        case KTypeId.scalar:
                            if (var.type == QValue.Types.QVT_SCALAR)
                                command.SetParameter(paramOffset++, ParamTypes.Scalar, (double)var.value);
                            else
                                goto default;
                            break;
                        case KTypeId.iscalar:
                            if (var.type == QValue.Types.QVT_SCALAR)
                                command.SetParameter(paramOffset++, ParamTypes.Int, System.Convert.ToInt32(var.value));
                            else
                                goto default;
                            break;
                        case KTypeId.cscalar:
                            if (var.type == QValue.Types.QVT_COMPLEXSCALAR)
                                command.SetParameter(paramOffset++, ParamTypes.Complex, (Quasar.Computations.Math.Complex)var.value);
                            else
                                goto default;
                            break;
                        case KTypeId.vec:
                            if (var.type != QValue.Types.QVT_MATRIX && var.type != QValue.Types.QVT_CELLMATRIX)
                                goto default;
                            mat = var.value as CuMatrix;
                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            command.SetParameter(paramOffset++, ParamTypes.Int, mat.numel);
                            if (CUDA64)
                                command.SetParameter(paramOffset++, ParamTypes.Int, 0);
                            break;
                        case KTypeId.mat:
                            if (var.type != QValue.Types.QVT_MATRIX && var.type != QValue.Types.QVT_CELLMATRIX)
                                goto default;
                            mat = var.value as CuMatrix;
                            if (mat.numdims > 3)
                                goto case KTypeId.ncube;

                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            command.SetParameter(paramOffset++, ParamTypes.Int, mat.dim1);
                            command.SetParameter(paramOffset++, ParamTypes.Int, mat.dim2);
                            break;
                        case KTypeId.cube:
                            if (var.type != QValue.Types.QVT_MATRIX && var.type != QValue.Types.QVT_CELLMATRIX)
                                goto default;
                            mat = var.value as CuMatrix;
                            if (mat.numdims > 3)
                                goto case KTypeId.ncube;

                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            command.SetParameter(paramOffset++, ParamTypes.Int, mat.dim1);
                            command.SetParameter(paramOffset++, ParamTypes.Int, mat.dim2);
                            command.SetParameter(paramOffset++, ParamTypes.Int, mat.dim3);
                            if (CUDA64)
                                command.SetParameter(paramOffset++, ParamTypes.Int, 0);
                            break;
                        case KTypeId.ncube:
                            if (var.type != QValue.Types.QVT_MATRIX && var.type != QValue.Types.QVT_CELLMATRIX)
                                goto default;
                            mat = var.value as CuMatrix;
                            if (mat.numdims > decl.type.max_dims)
                                goto default;
                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);

                            for (int j = 0; j < mat.numdims; j++)
                                command.SetParameter(paramOffset++, ParamTypes.Int, mat.dims[j]);
                            for (int j = mat.numdims; j < decl.type.max_dims; j++) // fill up contents
                                command.SetParameter(paramOffset++, ParamTypes.Int, 1);
                            if (((decl.type.max_dims & 1) > 0) && CUDA64)
                                command.SetParameter(paramOffset++, ParamTypes.Int, 0);
                            break;
                        case KTypeId.vecX:
                            int length = decl.type.typeLength.Value;
                            if (var.type != QValue.Types.QVT_MATRIX)
                                goto default;
                            mat = var.value as CuMatrix;
                            if (mat.numel != length)
                                throw new ArgumentException(string.Format("Argument '{0}': vector length {1} does not match the specification {2}!", decl.name, mat.numel, length));
                            if ((decl.type.access_modifier & AccessModifiers.@const) == 0)
                                command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            else
                            {
                                // passing vector by value
                                switch (mat.elemTypeId)
                                {
                                    case Math.MatrixElemTypeId.Half:
                                        Math.HalfFloat[] v16 = mat.raw_ptr<Math.HalfFloat>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++,
                                                (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Scalar + length - 1)
                                                : ParamTypes.Scalar, (double)(float)v16[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Single:
                                        float[] v32 = mat.raw_ptr<float>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++,
                                                (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Float + length - 1)
                                                : ParamTypes.Float, v32[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Double:
                                        double[] v64 = mat.raw_ptr<double>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++,
                                                (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Double + length - 1)
                                                : ParamTypes.Double, v64[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Int32:
                                        int[] v32i = mat.raw_ptr<int>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++,
                                                (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Float + length - 1)
                                                : ParamTypes.Float, v32i[k]);
                                        break;
                                    default:
                                        throw new NotSupportedException();
                                }
                            }
                            break;
                        case KTypeId.ivecX:
                            length = decl.type.typeLength.Value;
                            if (var.type != QValue.Types.QVT_MATRIX)
                                goto default;
                            mat = var.value as CuMatrix;
                            if (mat.numel != length)
                                throw new ArgumentException(string.Format("Argument '{0}': vector length {1} does not match the specification {2}!", decl.name, mat.numel, length));
                            if ((decl.type.access_modifier & AccessModifiers.@const) == 0)
                                command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            else
                                // passing vector by value
                                switch (mat.elemTypeId)
                                {
                                    case Math.MatrixElemTypeId.Half:
                                        Math.HalfFloat[] v16 = mat.raw_ptr<Math.HalfFloat>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Int + length - 1)
                                                : ParamTypes.Int, (int)(float)v16[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Single:
                                        float[] v32 = mat.raw_ptr<float>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Int + length - 1)
                                                : ParamTypes.Int, (int)v32[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Double:
                                        double[] v64 = mat.raw_ptr<double>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Int + length - 1)
                                                : ParamTypes.Int, (int)v64[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Int8:
                                        sbyte[] v8 = mat.raw_ptr<sbyte>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Char + length - 1)
                                                : ParamTypes.Char, (int)v8[k]);
                                        break;
                                    case Math.MatrixElemTypeId.UInt8:
                                        byte[] vu8 = mat.raw_ptr<byte>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Char + length - 1)
                                                : ParamTypes.Char, (int)vu8[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Int16:
                                        short[] v16i = mat.raw_ptr<short>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Short + length - 1)
                                                : ParamTypes.Short, (int)v16i[k]);
                                        break;
                                    case Math.MatrixElemTypeId.UInt16:
                                        ushort[] vu16 = mat.raw_ptr<ushort>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Short + length - 1)
                                                : ParamTypes.Short, (int)vu16[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Int32:
                                        int[] v32i = mat.raw_ptr<int>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Int + length - 1)
                                                : ParamTypes.Int, v32i[k]);
                                        break;
                                    case Math.MatrixElemTypeId.UInt32:
                                        uint[] vu32 = mat.raw_ptr<uint>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Int + length - 1)
                                                : ParamTypes.Int, (int)vu32[k]);
                                        break;
                                    case Math.MatrixElemTypeId.Int64:
                                        long[] v64i = mat.raw_ptr<long>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Long + length - 1)
                                                : ParamTypes.Long, v64i[k]);
                                        break;
                                    case Math.MatrixElemTypeId.UInt64:
                                        ulong[] vu64 = mat.raw_ptr<ulong>();
                                        for (int k = 0; k < length; k++)
                                            command.SetParameter(paramOffset++, (length <= 4 && k == 0) ? (ParamTypes)((int)ParamTypes.Long + length - 1)
                                                : ParamTypes.Long, (long)vu64[k]);
                                        break;
                                    default:
                                        throw new NotSupportedException();
                                }
                            break;
                        case KTypeId.cvec:
                            if (var.type != QValue.Types.QVT_COMPLEXMATRIX)
                                goto default;
                            cmat = var.value as CuComplexMatrix;
                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            command.SetParameter(paramOffset++, ParamTypes.Int, cmat.numel);
                            if (CUDA64)
                                command.SetParameter(paramOffset++, ParamTypes.Int, 0);
                            break;
                        case KTypeId.cmat:
                            if (var.type != QValue.Types.QVT_COMPLEXMATRIX)
                                goto default;
                            cmat = var.value as CuComplexMatrix;
                            if (cmat.numdims > 3)
                                goto case KTypeId.cncube;

                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            command.SetParameter(paramOffset++, ParamTypes.Int, cmat.dim1);
                            command.SetParameter(paramOffset++, ParamTypes.Int, cmat.dim2);
                            break;
                        case KTypeId.ccube:
                            if (var.type != QValue.Types.QVT_COMPLEXMATRIX)
                                goto default;
                            cmat = var.value as CuComplexMatrix;
                            if (cmat.numdims > 3)
                                goto case KTypeId.cncube;

                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            command.SetParameter(paramOffset++, ParamTypes.Int, cmat.dim1);
                            command.SetParameter(paramOffset++, ParamTypes.Int, cmat.dim2);
                            command.SetParameter(paramOffset++, ParamTypes.Int, cmat.dim3);
                            if (CUDA64)
                                command.SetParameter(paramOffset++, ParamTypes.Int, 0);
                            break;
                        case KTypeId.cncube:
                            if (var.type != QValue.Types.QVT_COMPLEXMATRIX)
                                goto default;
                            cmat = var.value as CuComplexMatrix;
                            if (cmat.numdims > decl.type.max_dims)
                                goto default;

                            command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);

                            for (int j = 0; j < cmat.numdims; j++)
                                command.SetParameter(paramOffset++, ParamTypes.Int, cmat.dims[j]);
                            for (int j = cmat.numdims; j < decl.type.max_dims; j++) // fill up contents
                                command.SetParameter(paramOffset++, ParamTypes.Int, 1);
                            if (((decl.type.max_dims & 1) > 0) && CUDA64)
                                command.SetParameter(paramOffset++, ParamTypes.Int, 0);
                            break;
                        case KTypeId.cvecX:
                            length = decl.type.typeLength.Value;
                            if (var.type != QValue.Types.QVT_COMPLEXMATRIX)
                                goto default;
                            cmat = var.value as CuComplexMatrix;
                            if (cmat.numel != length)
                                throw new ArgumentException(string.Format("Argument '{0}': vector length {1} does not match the specification {2}!", decl.name, cmat.numel, length));

                            if ((decl.type.access_modifier & AccessModifiers.@const) == 0)
                                command.SetParameter(paramOffset++, ParamTypes.IntPtr, devicevar.deviceptr);
                            else
                                // passing vector by value
                                for (int k = 0; k < length; k++)
                                    command.SetParameter(paramOffset++, ParamTypes.Complex, cmat[k]);
                            break;
                        case KTypeId.typed_object:
                            if (var.type != QValue.Types.QVT_TYPEDOBJECT)
                                goto default;
                            else
                            {
                                CuTypedObject obj = var.value as CuTypedObject;
                                if (obj != null && obj.TypeInfo.CompareToSpecification(decl.type) >= Quasar.TypeSystem.TypeComparisonResult.DoesnotComply)
                                    goto default;

                                if (decl.type.IsPointer)
                                {
                                    command.SetParameter(paramOffset++, ParamTypes.IntPtr, obj == null ? default(CUdeviceptr) : devicevar.deviceptr);
                                }
                                else if (decl.type.IsStruct)
                                {
                                    TypedObjectInfo objInfo = obj.TypeInfo.GetTypedObjectInfo();
                                    command.SetParameter<object>(paramOffset++, ParamTypes.Struct, objInfo.getRaw(obj));
                                }
                                else
                                {
                                    throw new NotSupportedException(
                                        string.Format("Argument '{0}': cannot pass the object by value, " +
                                            "try to define a pointer to this class.", decl.name));
                                }
                            }
                            break;
                        case KTypeId.lambda_expression:
                            if (true)
                            {
                                QLambdaExpression lambda = (QLambdaExpression)var.value;
                                if (lambda.functionDescriptor.typeInfo.CompareToSpecification(decl.type)
                                        != Quasar.TypeSystem.TypeComparisonResult.Comply)
                                    throw new InvalidOperationException(string.Format("Kernel function argument {0} has invalid type (expected: '{1}', got: '{2}')!",
                                                i + 1, decl.type.ToString(), lambda.functionDescriptor.typeInfo.ToString()));
                                else
                                {
                                    CUdeviceptr tmp = CuTypedObject.GetFunctionPointer(lambda);
                                    command.SetParameter(paramOffset++, ParamTypes.IntPtr, tmp);

                                    if (lambda.closure == null)
                                    {
                                        command.SetParameter(paramOffset++, ParamTypes.IntPtr, default(CUdeviceptr));
                                    }
                                    else
                                    {
                                        CuPin pin = CuPin.Get((CuTypedObject)lambda.closure, false);
                                        command.Add(pin);
                                        command.SetParameter(paramOffset++, ParamTypes.IntPtr, pin.deviceptr);
                                    }
                                }
                            }
                            break;
                        default:
                            throw new NotSupportedException(
                                string.Format("Passing variables of type '{0}' to kernel functions is not supported!", decl.ToString()));
                    }

                }

                command.SetNumParameters(paramOffset);
                try
                {
                    command.threeDims = descr.ndims == 3;
                    command.SetBlockShape(bx, by, bz);
                    if ((descr.flags & FunctionFlags.UseCTGridSynchronization) == 0)
                    {
                        command.LaunchGrid(nx / bx, ny / by, nz / bz);
                    }
                    else
                    {
                        command.LaunchCooperative(nx / bx, ny / by, nz / bz, descr.inArgs);
                    }
                }
                // ---------------------------------------------
                // ---------------------------------------------
                // deal with all relevant errors
                catch (GASS.CUDA.CUDAException err)
                {
                    switch (err.CUDAError)
                    {
                        case CUResult.OutOfMemory:
                            Console.ForegroundColor = ConsoleColor.Red;
                            CoreLibrary.StdOut.WriteLine("Info: due to a lack of resources, CUDA refuses to run the kernel " +
                                "'{6}.{7}' on grid [{0},{1},{2}] with block size [{3},{4},{5}].", nx, ny, nz, bx, by, bz, descr.declaring_module, descr.name);
                            Console.ForegroundColor = ConsoleColor.Gray;
                            throw;
                        case CUResult.InvalidValue:
                            Console.ForegroundColor = ConsoleColor.Red;
                            CoreLibrary.StdOut.WriteLine("Info: an invalid value was passed and CUDA refuses to run the kernel " +
                                "'{6}.{7}' on grid [{0},{1},{2}] with block size [{3},{4},{5}].", nx, ny, nz, bx, by, bz, descr.declaring_module, descr.name);
                            Console.ForegroundColor = ConsoleColor.Gray;
                            throw;
                        case CUResult.ErrorLaunchFailed:
                            {
                                int[] maxBlockDims = GetEffectiveMaxBlockDims(descr.ndims);
                                int[] maxGridDims = GetEffectiveMaxGridDims(descr.ndims);
                                bool critical = false;
                                if (bx > maxBlockDims[0] || by > maxBlockDims[1] || bz > maxBlockDims[2])
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    CoreLibrary.StdOut.WriteLine("Info: CUDA block dimension [{0},{1},{2}] exceeds maximum dimensions [{3},{4},{5}].",
                                        bx, by, bz, maxBlockDims[0], maxBlockDims[1], maxBlockDims[2]);
                                    Console.ForegroundColor = ConsoleColor.Gray;
                                    critical = true;
                                }
                                if ((nx / bx) > maxGridDims[0] || (ny / by) > maxGridDims[1] || (nz / bz) > maxGridDims[2])
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    CoreLibrary.StdOut.WriteLine("Info: CUDA grid dimension [{0},{1},{2}] exceeds maximum dimensions [{3},{4},{5}].",
                                        nx / bx, ny / by, nz / bz, maxGridDims[0], maxGridDims[1], maxGridDims[2]);
                                    Console.ForegroundColor = ConsoleColor.Gray;
                                    critical = true;
                                }
                                if (!critical)
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    CoreLibrary.StdOut.WriteLine("Info: for unspecified reason, CUDA refuses to run the kernel " +
                                        "'{6}.{7}' on grid [{0},{1},{2}] with block size [{3},{4},{5}] and {8} bytes of shared memory.", nx / bx, ny / by, nz / bz, bx, by, bz, descr.declaring_module, descr.name, descr.sharedMemSize);
                                    CoreLibrary.StdOut.WriteLine("Maximum grid dimensions are: [{3},{4},{5}], maximum block dimensions are: [{0},{1},{2}].", maxBlockDims[0], maxBlockDims[1], maxBlockDims[2], maxGridDims[0], maxGridDims[1], maxGridDims[2]);
                                    Console.ForegroundColor = ConsoleColor.Gray;
                                }
                                throw;
                            }
                        case CUResult.ErrorLaunchTimeout:
                        case CUResult.ErrorIllegalAddress:
                            CoreLibrary.StdOut.WriteLine("the kernel took too long to complete; individual CUDA kernel calls normally cannot take longer than 5 seconds on\n" +
                                "systems without a dedicated (i.e. dual) GPU. This error typically occurs when the kernel function contains an\n" +
                                "infinite loop, or the number of operations inside the loop is excessive. Consider placing functionality out of the\n" +
                                "parallel loop or splitting the loop/kernel into multiple smaller loops/subkernels.");
                            throw;
                        default:
                            throw;
                    }
                }

                if ((descr.flags & FunctionFlags.CheckError) > 0)
                {
                    if (!command.IsAsync)
                    {
                        CUdeviceptr errorPtr;
                        GetModuleErrorPointer(descr.declaring_module, out errorPtr);
                        if ((ulong)errorPtr != (ulong)default(CUdeviceptr))
                        {
                            ErrorArgs error = new ErrorArgs();
                            CUResult cuerror = CUResult.Success;
                            try
                            {
                                cuda.CopyDeviceToHost(errorPtr, errorArgsPinnedHostMemPointer, (SizeT)sizeof(ErrorArgs));
                                error = (ErrorArgs)InteropServices.Marshal.PtrToStructure(errorArgsPinnedHostMemPointer, typeof(ErrorArgs));
                            }
                            catch (GASS.CUDA.CUDAException ex)
                            {
                                CoreLibrary.StdOut.WriteLine("(parallel_do) CUDA reported error {0}, which is most likely caused by an invalid memory access. \n    " +
                                    "Make sure access to shared memory and 'unchecked matrices is safe!\n    " +
                                    "See kernel function: '{7}' in '{8}.q'!\n    " +
                                    "The grid dimensions are [{1},{2},{3}], the block size is [{4},{5},{6}], shared memory: {9} bytes.", ex.Message, nx, ny, nz, bx, by, bz, descr.name, descr.declaring_module, descr.sharedMemSize);
                                error.code = ErrorCodes.OutOfBounds;
                                cuerror = ex.CUDAError;
                            }
                            CheckKernelErrors(kernel_function, args, error, cuerror, true);
                        }
                    }
                    else if (supportsStreamCallback)
                    {
                        CUdeviceptr errorPtr;
                        GetModuleErrorPointer(descr.declaring_module, out errorPtr);
                        if ((ulong)errorPtr != (ulong)default(CUdeviceptr))
                        {
                            IntPtr errorArgsPtr = InteropServices.Marshal.AllocHGlobal(sizeof(ErrorArgs));
                            cuda.CopyDeviceToHostAsync(errorPtr, errorArgsPtr, (SizeT)sizeof(ErrorArgs), (CUstream)command.Stream);

                            // need to remove the exception flag from the kernel ...
                            // because only one delegate is allowed per exception check
                            descr.flags = descr.flags & (~FunctionFlags.CheckError);

                            command.Stream.AddCallback(delegate(object a, EventArgs b)
                            {
                                ErrorArgs error = (ErrorArgs)InteropServices.Marshal.PtrToStructure(errorArgsPtr, typeof(ErrorArgs));
                                CheckKernelErrors(kernel_function, args, error, CUResult.Success, false);
                                InteropServices.Marshal.FreeHGlobal(errorArgsPtr);
                            }, true);
                            RuntimeSystem.HandleMessageLoop(false);
                        }
                    }
                }

                // ---------------------------------------------
                // ---------------------------------------------

                if (descr.outArgs.Length > 0 && kernel_function.closure != null)
                {
                    command.Addref();
                    ((CuTypedObject)kernel_function.closure).TransferToSystemMemory(command.Stream);
                    command.WaitForCompletion(null);

                    QValue[] outvar = new QValue[descr.outArgs.Length];
                    paramOffset = 0;
                    foreach (TypeSystem.TypedFieldInfo fieldvalue in kernel_function.closure.TypeInfo.typedObjectDef.fields.Values)
                    {
                        if ((fieldvalue.flags & TypeSystem.TypedFieldFlags.KernelOutputArgument) > 0)
                        {
                            outvar[paramOffset] = kernel_function.closure.GetValue(this, fieldvalue.name);
                            int length = descr.outArgs[paramOffset].type.typeLength ?? 0;
                            QValue value;
                            switch (descr.outArgs[paramOffset].typeId)
                            {
                                case KTypeId.scalar: // scalar
                                    value = new QValue(0.0);
                                    break;
                                case KTypeId.iscalar: // scalar
                                    value = new QValue(0.0);
                                    break;
                                case KTypeId.cscalar: // complex scalar
                                    value = new QValue(default(Math.Complex));
                                    break;
                                case KTypeId.vecX:
                                case KTypeId.ivecX:
                                    value = new QValue(this.matrixFactory.ConstantMatrix(AllocationFlags.ForceCPUTarget, this.typeEnvironment.NativeScalarType, 0.0, 1, length));
                                    break;
                                case KTypeId.cvecX:
                                    value = new QValue(this.matrixFactory.ConstantComplexMatrix(AllocationFlags.ForceCPUTarget, this.typeEnvironment.NativeComplexType, default(Math.Complex), 1, length));
                                    break;
                                default:
                                    throw new InvalidOperationException();
                            }
                            kernel_function.closure.SetValue(this, fieldvalue.name, value);
                            CoreLibrary.Release(value);
                            paramOffset++;
                        }
                    }
                    return outvar.Length == 1 ? outvar[0] : new QMultiVarRef(outvar);
                }

            }
            finally {
                if (command != null) command.Dispose();
            }
            return default(QValue);
        }
        #endregion
    }
}
#endif
