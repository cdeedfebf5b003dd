/*
 * Implements the engine side of several interpreter operations: unpacking one value onto the stack
 * for multi-assignment, finalizing user struct types with one layout per device, describing
 * devices, units and streams to a profiler, looking up cached types, and running compiled kernel
 * functions on the CPU device pool. Kernels run in one of four ways: directly, deferred through a
 * reorderable command, as a serial loop over up to three dimensions, or through a fixed
 * four-argument fast path. Shared state includes cpuDevPool, devices, typeCache, rre, profiler and
 * the inFastMode flag. EnterFastMode synchronizes every device before the flag is set, and while
 * it is set serial_do and FastParallelDo launch straight on the pool's primary device without a
 * command object.
 */
using System;

#region referenced namespaces
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using Quasar.Interpreter;
using Quasar.Runtime;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Computations.Math;

using Quasar.Profiler;

using QValue = Quasar.Computations.QValue;


using Quasar.HyperionEngine;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.DataStructures;

using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.Devices.Managed;
using Quasar.HyperionEngine.DataLayouts;
using System.Reflection.Emit;
#endregion

namespace Quasar.HyperionEngine
{
    public sealed partial class ComputationEngine : Quasar.Computations.IComputationEngine, IComputationEngine_v2, IDisposable
    {
        #region methods

        /// <summary>
        /// Pops one value and pushes num_args references to its parts, in index order, so the
        /// following assignments can consume them. For a 3-element matrix and num_args 3,
        /// references to elements 0, 1 and 2 are pushed. A count mismatch throws.
        /// </summary>
        public void MVAssign(int num_args)
        {
            var rv = stack.PopValue();
            switch (rv.type)
            {
                case QValue.Types.QVT_MATRIX:
                    var matrix = (HyMatrix)rv.value;
                    if (matrix.numel != num_args)
                        throw new ApplicationException("Invalid number of variables for multi-assignment!");
                    // Element reads are bracketed by BeginRead and Release so that all num_args
                    // references are taken in one read section.
                    matrix.BeginRead();
                    for (int i = 0; i < num_args; ++i)
                    {
                        stack.PushRef(matrix.GetAt(i));
                    }
                    matrix.Release();
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    var cMatrix = (HyComplexMatrix)rv.value;
                    if (cMatrix.numel != num_args)
                        throw new ApplicationException("Invalid number of variables for multi-assignment!");
                    cMatrix.BeginRead();
                    for (int i = 0; i < num_args; ++i)
                    {
                        stack.PushRef(cMatrix[i]);
                    }
                    cMatrix.Release();
                    break;
                // QMultiVarRef is the form NativeCall and AtomicSerialDo return when a function
                // has several outputs, so this case unpacks those results.
                case QValue.Types.QVT_MULTIVAR_REF:
                    var refs = (QMultiVarRef)rv.value;
                    if (refs.refs.Length != num_args)
                        throw new ApplicationException("Invalid number of variables for multi-assignment!");
                    for (int i = 0; i < num_args; ++i)
                    {
                        stack.PushRef(refs.refs[i]);
                    }
                    break;
                // Any other value is pushed back unchanged and num_args is not checked against it.
                default:
                    stack.Push(rv);
                    break;
            }
        }

        /// <summary>
        /// The same rre instance that AttachProfiler hands the profiler to.
        /// </summary>
        public Quasar.Computations.RuntimeReductionEngine RuntimeReductionEngine
        {
            get { return rre; }
        }

        /// <summary>
        /// Finalizes types depth first: non-finalized struct types used by fields or type
        /// parameters are finalized before this one, so their layouts exist when BuildStructLayout
        /// runs. A field or parameter of the type's own definition is skipped by the
        /// ReferenceEquals check. Recursive calls pass rawType as null.
        /// </summary>
        public void FinalizeType(QTypeInfo classDefTypeInfo, Type rawType)
        {
            var typedObjectDef = classDefTypeInfo.GetTypedObjectInfo();

            // An already finalized type only refreshes its cache entry; its layout is not rebuilt.
            if (typedObjectDef.IsFinalized)
            {
                typeCache.Cache(typedObjectDef.name, typedObjectDef.GetInstanceType());
                return;
            }
            
            foreach (var field in typedObjectDef.fields.Values)
            {
                var fieldTypedObjectDef = field.type.typedObjectDef;
                if (fieldTypedObjectDef != null && !object.ReferenceEquals(fieldTypedObjectDef, typedObjectDef) && !fieldTypedObjectDef.IsFinalized)
                {
                    FinalizeType(field.type, null);
                }
            }

            foreach (var gArg in classDefTypeInfo.typeParameters)
            {
                if (gArg.typedObjectDef != null && !object.ReferenceEquals(gArg.typedObjectDef, typedObjectDef) && !gArg.typedObjectDef.IsFinalized)
                {
                    FinalizeType(gArg, null);
                }
            }

            typedObjectDef.Finalize(typeof(HyStruct), rawType, classDefTypeInfo.typeParameters, runtimeSettings.TypeEnvironment);

            // Only types without type parameters are cached by name, so FindType cannot resolve
            // generic definitions through this entry.
            if (classDefTypeInfo.typeParameters.IsNullOrEmpty())
            {
                typeCache.Cache(typedObjectDef.name, typedObjectDef.GetInstanceType());
            }

            // The device-independent layout is built once and then converted by each device into
            // its own layout.
            var cdLayout = HyStruct.BuildStructLayout(this, typedObjectDef);
            
            var mdLayout = new FormattedLayoutPerDevice(cdLayout, devices.Length);
            // Blittable when the type carries no RequiresMarshalling flag; marshallable when
            // NoMarshalling is absent.
            mdLayout.blittable = (typedObjectDef.flags & (TypedObjectInfo.TypedObjectFlags.RequiresMarshalling | TypedObjectInfo.TypedObjectFlags.RequiresMarshalling)) == 0;
            mdLayout.marshallable = (typedObjectDef.flags & TypedObjectInfo.TypedObjectFlags.NoMarshalling) == 0;
            for (int i = 0; i < devices.Length; ++i)
            {
                mdLayout.layouts[i] = devices[i].CalculateLayout(cdLayout);
                // For a type that is not marshallable, every device except index 0 gets a layout
                // of size 0. With three devices, only layouts[0] keeps its size.
                if (!mdLayout.marshallable && i > 0)
                    mdLayout.layouts[i].size = 0;
            }
            // The per-device layouts are stored on the type definition, after Finalize and
            // caching.
            typedObjectDef.layoutData = mdLayout;
        }

        /// <summary>
        /// The profiler is always stored on the engine and on rre; device, unit and stream
        /// descriptions are sent only when it also implements IHyperionProfiler.
        /// </summary>
        public void AttachProfiler(ProfilerBase profiler)
        {
            this.profiler = profiler;
            rre.Profiler = profiler;
            var hyProfiler = profiler as IHyperionProfiler;

            if (hyProfiler != null)
            {
                // ManagedDevice is left out. Being a LINQ query, activeDevices is enumerated again
                // by each later use, including the lazy streams query that SetStreams evaluates.
                var activeDevices = devices.Where(d => d != ManagedDevice);

                // Maps every unit object to its profiler description so devices and streams can
                // share the same instances; ToDictionary throws if one unit object appears under
                // two devices.
                var unitsLut = activeDevices.SelectMany(d => d.Units).ToDictionary(u => u, u => new ProfilerComputationUnit { name = u.Name, targetPlatform = u.TargetPlatform, caps = GetCaps(u) });
                var devicesLut = activeDevices.ToDictionary(d => d, d => new ProfilerComputationDevice
                {
                    name = d.Name,
                    units = d.Units.Select(u => unitsLut[u]).ToArray()
                });

                IEnumerable<ProfilerStreamInfo> streams;

                // With concurrent kernel execution there is one entry per stream of every active
                // device; otherwise one entry per device, using its first unit and first stream.
                // deviceId is shifted down by one, so a context id of 1 is reported as 0.
                if (runtimeSettings.EnableConcurrentKernelExecution)
                    streams = activeDevices.SelectMany(d => d.DeviceContext.Streams).Select(stream => new ProfilerStreamInfo { computationUnit = unitsLut[stream.Unit], deviceId = stream.Unit.Device.DeviceContext.deviceId - 1, streamId = stream.Id })
                    ;
                else
                    streams = activeDevices.Select(device => new ProfilerStreamInfo { computationUnit = unitsLut[device.Units.First()], deviceId = device.DeviceContext.deviceId - 1, streamId = device.DeviceContext.Streams.First().Id });


                // The profiler receives the version first, then devices, streams and units.
                hyProfiler.SetVersion(100);
                hyProfiler.SetDevices(devicesLut.Values);
                hyProfiler.SetStreams(streams);
                hyProfiler.SetUnits(unitsLut.Values);
            }
        }

        /// <summary>
        /// Reads the unit's Capabilities property into a PropertyVal holder and copies it field by
        /// field. deviceType is converted between the two enums by numeric value.
        /// </summary>
        ProfilerComputationUnit.Capabilities GetCaps(IComputationUnit unit)
        {
            var capsProp = new PropertyVal<UnitCapabilities>();
            unit.QueryProperty(UnitProperties.Capabilities, capsProp);

            return new ProfilerComputationUnit.Capabilities
            {
                deviceType = (ProfilerComputationUnit.UnitTypes)capsProp.val.deviceType,
                driverName = capsProp.val.driverName,
                driverVersion = capsProp.val.driverVersion,
                globalMemoryBytes = capsProp.val.globalMemoryBytes,
                maxBlockSize = capsProp.val.maxBlockSize,
                maxClockFrequency = capsProp.val.maxClockFrequency,
                maxGridSize = capsProp.val.maxGridSize,
                numParallelProcessors = capsProp.val.numParallelProcessors,
                ptrSizeBytes = capsProp.val.ptrSizeBytes,
                supportsDeviceFunctions = capsProp.val.supportsDeviceFunctions,
                supportsHardwareImages = capsProp.val.supportsHardwareImages,
                unifiedHostMemory = capsProp.val.unifiedHostMemory,
                vendorName = capsProp.val.vendorName,
                maxThreadsPerBlock = capsProp.val.maxThreadsPerBlock,
                warpSize = capsProp.val.warpSize,
                maxWarpsPerStreamingProcessor = capsProp.val.maxWarpsPerStreamingProcessor,
                maxRegistersPerBlock = capsProp.val.maxRegistersPerBlock,
                maxSharedMemoryPerBlock = capsProp.val.maxSharedMemoryPerBlock,
                maxBlocksPerStreamingProcessor = capsProp.val.maxBlocksPerStreamingProcessor,
            };
        }

        /// <summary>
        /// Consults only typeCache. A hit returns the type with isLocal false. A miss throws if
        /// GenerateErrorIfNotExists is set; otherwise it returns null with isLocal true.
        /// </summary>
        public QTypeInfo FindType(string typeName, TypeResolverFlags flags, out bool isLocal)
        {
            QTypeInfo type;
            if (typeCache.TryGetValue(typeName, out type))
            {
                isLocal = false;
                return type;
            }

            if (flags.HasFlag(TypeResolverFlags.GenerateErrorIfNotExists))
                throw new InvalidOperationException(String.Format("Type does not exist: '{0}'!", typeName));

            isLocal = true;
            return null;
        }

        public QValue[] NativeCall(FunctionDescriptor fd, QValue[] args, QTypedObject closureVars)
        {
            if (cpuDevPool == null)
                throw new NotSupportedException("Current devices do not support native function calls! To solve this problem you can add a CPU device to the device configuration.");

            if (fd.symbol_name == null)
                throw new ArgumentException("Attempt to call a generic function for which no native code was generated: " + fd.name);

            // DataFlow optimization 
            // -------------------------------------
            // When this optimization is enabled, the DME tries to delay the transfer of input 
            // variables, to check if the variables are already located on the targeted device, 
            // which eliminates the needless overhead.
            //
            if (allowKernelReordering)
            {
                // Two passes, count then fill, size the arrays exactly. i indexes both args and
                // fd.inArgs while j indexes the compacted arrays, so fd.inArgs needs an entry for
                // every argument position.
                int numArgsToReorder = 0;
                for (int i = 0; i < args.Length; ++i)
                    if (args[i].value is IPinnable)
                        numArgsToReorder++;

                var argsToReorder = new QValue[numArgsToReorder];
                var modesToReorder = new ReadWriteModes[numArgsToReorder]; 

                for (int i = 0, j = 0; i < args.Length; ++i)
                    if (args[i].value is IPinnable)
                    {
                        argsToReorder[j] = args[i];
                        // A const parameter is read-only, any other is read-write, and a
                        // non-static one also gets DontCacheWrite. Example: a const, non-static
                        // matrix argument gets ReadOnly | DontCacheWrite.
                        modesToReorder[j] = 
                            ((fd.inArgs[i].type.access_modifier & AccessModifiers.@const) == 0 ? ReadWriteModes.ReadWrite : ReadWriteModes.ReadOnly) |
                            ((fd.inArgs[i].type.access_modifier & AccessModifiers.@static) == 0 ? ReadWriteModes.DontCacheWrite : 0);
                        j++;
                    }
                
                // Create a new command which performs the call of the future.
                // It will be executed when output variables are requested, or
                // the function is called in atomic order (reordering disabled).
                var cmd = new ReorderableCommand(
                     this
                    , argsToReorder
                    , modesToReorder
                    , () => // the deferred function has to return a single output argument 
                    {
                        // The deferred call collapses the result array to one value: none gives
                        // Empty, one is returned as is, and several are wrapped in a QMultiVarRef
                        // that MVAssign can unpack later.
                        var result = AtomicNativeCall(fd, args, closureVars);
                        switch (result.Length)
                        {
                            case 0:
                                return QValue.Empty;
                            case 1:
                                return result[0];
                            default:
                                return new QMultiVarRef(result);
                        }
                    }
                );

                // A function with outputs is launched at once and its single deferred value is
                // returned in a one-element array. A function without outputs is queued on
                // globalSchedulingQueue and an empty array is returned, so it runs later.
                if (fd.outArgs.Length > 0)
                {
                    var result = cmd.Launch(true);
                    return new QValue[] { result };
                }
                else
                {
                    globalSchedulingQueue.Add(cmd);
                    return new QValue[0];
                }
            }
            else
            {
                return AtomicNativeCall(fd, args, closureVars);
            }
        }

        /// <summary>
        /// Always uses the first device of cpuDevPool and that device's first unit. Arguments are
        /// bound from index 0, with closureVars supplied separately.
        /// </summary>
        QValue[] AtomicNativeCall(FunctionDescriptor fd, QValue[] args, QTypedObject closureVars)
        {
            var mempool = cpuDevPool;

            var device = cpuDevPool.Devices[0];
            var unit = device.Units.First();

            IComputeKernel computeKernel = FindKernel(device, fd.declaring_module, fd.symbol_name, true);
            var launchParams = device.CreateKernelLaunchParams(computeKernel, fd, unit);

            using (var cmd = CreateCommand(device))
            {
                SetKernelParams(cmd, launchParams, fd, closureVars, mempool, args, 0, null);

                // The asynchronous Begin/End pair is used only when there are outputs, and
                // EndLaunchKernel waits on the handle before retVals are read below.
                if (cmd.IsAsync && fd.outArgs.Length > 0)
                {
                    var handle = cmd.BeginLaunchKernel(launchParams, null, this);
                    cmd.EndLaunchKernel(handle);
                }
                else
                {
                    cmd.LaunchKernel(launchParams, null);
                }
            }

            // When the launch set no return values, one Empty element is returned instead of an
            // empty array.
            return launchParams.retVals ?? new QValue[]{QValue.Empty};
        }

        /// <summary>
        /// args[0] gives the loop dimensions and the last argument must be a kernel lambda. Kernel
        /// arguments are bound starting at index 1.
        /// </summary>
        public QValue AtomicSerialDo(params QValue[] args)
        {
            Debug.Assert(args.Length > 1);

            var dims = args[0];
            var functor = args[args.Length - 1];

            int d1, d2, d3;
            int d1stride = 0, d2stride = 0, d3stride = 0;

            // A vector gives up to three counts, with missing ones set to 1: [4 5] becomes 4x5x1.
            // A two-row matrix gives counts in row 0 and strides in row 1. A scalar n becomes 1 x
            // n x 1.
            switch (dims.type)
            {
                case QValue.Types.QVT_MATRIX:
                    var mat = (HyMatrix)dims.value;
                    int num = mat.dim2;
                    mat.BeginRead();

                    if(mat.numdims == 1)
                    {
                        d1 = (int)mat[0];
                        d2 = mat.numel > 1 ? (int)mat[1] : 1;
                        d3 = mat.numel > 2 ? (int)mat[2] : 1;
                    }
                    else if (mat.numdims == 2)
                    {
                        d1 = (int)mat[0, 0];
                        d2 = mat.dim2 > 1 ? (int)mat[0, 1] : 1;
                        d3 = mat.dim2 > 2 ? (int)mat[0, 2] : 1;
                        d1stride = (int)mat[1, 0];
                        d2stride = mat.dim2 > 1 ? (int)mat[1, 1] : 1;
                        d3stride = mat.dim2 > 2 ? (int)mat[1, 2] : 1;
                    }
                    else
                        throw new InvalidOperationException("serial_do: the first argument should be a vector!");
                    break;
                case QValue.Types.QVT_SCALAR:
                    d1 = 1;
                    d2 = Convert.ToInt32(dims.value);
                    d3 = 1;
                    break;
                default:
                    throw new InvalidOperationException("serial_do: the first argument should be a vector!");
            }

            // Negative counts throw. Zero iterations throw only when the kernel has outputs and a
            // closure; otherwise Empty is returned without launching anything.
            if (d1 < 0 || d2 < 0 || d3 < 0)
                throw new InvalidOperationException(string.Format("(serial_do) one of the loop dimensions is negative (got {0}x{1}x{2})!", d1, d2, d3));

            var lambda = functor.value as QLambdaExpression;
            if (lambda == null || lambda.functionDescriptor == null || lambda.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                throw new InvalidOperationException("(serial_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");

            var fd = lambda.functionDescriptor;
            int nIterations = d1 * d2 * d3;

            if (nIterations == 0)
            {
                if (fd.outArgs.Length > 0 && lambda.closure != null)
                    throw new InvalidOperationException(string.Format("(serial_do) One of the dimensions [{0},{1},{2}] is zero!", d1, d2, d3));
                else
                    return QValue.Empty;
            }

            // make x the fastest changing dimension
            if ((fd.flags & FunctionFlags.RowVectorKernel) > 0 && d2 == 1)
            {
                if (d1 > 1)
                {
                    Math2.Swap(ref d1, ref d2);
                    Math2.Swap(ref d1stride, ref d2stride);
                }
                else if (d3 > 1)
                {
                    Math2.Swap(ref d3, ref d2);
                    Math2.Swap(ref d3stride, ref d2stride);
                }
            }
            else if ((fd.flags & FunctionFlags.ColVectorKernel) > 0 && d1 == 1)
            {
                Math2.Swap(ref d1, ref d3);
                Math2.Swap(ref d1stride, ref d3stride);
            }

            // This check follows dimension validation, so a zero-iteration call that returns Empty
            // never needs a CPU device.
            if (cpuDevPool == null)
                throw new ApplicationException("(serial_do) No computation device supports serial_do!");

            var device = cpuDevPool.PrimaryDevice;
            var unit = device.Units.First();

            var mempool = cpuDevPool;

            IComputeKernel computeKernel = FindKernel(device, fd.declaring_module, fd.symbol_name, true);
            
            // With all strides at 1, the block is 1x1x1 and the grid equals the counts. For
            // example, counts 4x5x1 give a 4x5x1 grid.
            d1stride = d2stride = d3stride = 1;

            var launchParams = device.CreateKernelLaunchParams(computeKernel, fd, unit);
            launchParams.SetBlockDims(d1stride, d2stride, d3stride);
            launchParams.SetGridDims(d1 / d1stride, d2 / d2stride, d3 / d3stride);

            // In fast mode the kernel goes straight to the primary device with no command object;
            // otherwise a disposable command wraps the argument setup and the launch.
            if (inFastMode)
            {
                SetKernelParams(null, launchParams, fd, lambda.closure, mempool, args, 1, null);
                mempool.PrimaryDevice.LaunchKernel(launchParams, null, null);
            }
            else
            {
                using (var cmd = CreateCommand(device))
                {
                    SetKernelParams(cmd, launchParams, fd, lambda.closure, mempool, args, 1, null);
                    cmd.LaunchKernel(launchParams, null);
                }
            }
            
            // Outputs are taken from the closure fields marked WriteAccessed, in field order, and
            // matched positionally to fd.outArgs. Each field read is then overwritten with a zero
            // of its kind, so a later call starts from zero.
            if (fd.outArgs.Length > 0 && lambda.closure != null)
            {
                lambda.closure.BeginRead();
                var ret = new QValue[fd.outArgs.Length];
                int outIdx = 0;
                foreach (var localVar in lambda.closure.TypeInfo.GetTypedObjectInfo().fields.Values)
                {
                    if ((localVar.flags & TypedFieldFlags.WriteAccessed) > 0)
                    {
                        ret[outIdx] = lambda.closure.GetValue(this, localVar.name);
                        QValue targetValue;
                        switch (fd.outArgs[outIdx].typeId)
                        {
                            case KTypeId.iscalar:
                                targetValue = new QValue(0.0);
                                break;
                            case KTypeId.scalar:
                                targetValue = new QValue(0.0);
                                break;
                            case KTypeId.cscalar:
                                targetValue = new QValue(new Complex());
                                break;
                            // These types are returned but not overwritten; outIdx still advances,
                            // so later outputs stay aligned.
                            case KTypeId.Bool:
                            case KTypeId.Float:
                            case KTypeId.UInt32:
                            case KTypeId.Char:
                            case KTypeId.@object:
                            case KTypeId.typed_object:
                                ++outIdx;
                                continue;
                            // A vector output is reset to a 1 x typeLength constant matrix, with a
                            // width of 0 when the length is missing.
                            case KTypeId.vecX:
                            case KTypeId.ivecX:
                                var arrClass = fd.outArgs[outIdx].type.typeLength ?? 0;
                                targetValue = new QValue(matrixFactory.ConstantMatrix(AllocationFlags.AutoDispose, runtimeSettings.TypeEnvironment.NativeScalarType, 0.0, 1, arrClass));
                                break;
                            case KTypeId.cvecX:
                                var arrClassC = fd.outArgs[outIdx].type.typeLength ?? 0;
                                targetValue = new QValue(matrixFactory.ConstantComplexMatrix(AllocationFlags.AutoDispose, runtimeSettings.TypeEnvironment.NativeComplexType, new Complex(), 1, arrClassC));
                                break;
                            default:
                                throw new NotSupportedException("(serial_do) Unsupported output argument type!");
                        }
                        lambda.closure.SetValue(this, localVar.name, targetValue);
                        // The temporary is disposed after the closure has been given its value.
                        targetValue.Dispose();
                        outIdx++;
                    }
                }
                // A single output is returned directly, and several are wrapped for MVAssign.
                return (ret.Length == 1) ? ret[0] : new QMultiVarRef(ret);
            }
            else
                return QValue.Empty;
        }

        /// <summary>
        /// Synchronizes the host with every device once before the fast paths skip commands.
        /// Repeated calls do nothing.
        /// </summary>
        public void EnterFastMode()
        {
            if (inFastMode)
                return;

            foreach (var d in devices)
                d.SynchronizeHost();

            inFastMode = true;
        }

        /// <summary>
        /// Only clears the flag; no synchronization is done on leaving.
        /// </summary>
        public void LeaveFastMode()
        {
            if (!inFastMode)
                return;
            inFastMode = false;
        }

        /// <summary>
        /// Fast path with a fixed signature: args must be matrix, double, matrix, or the casts
        /// throw. The kernel gets four arguments, with a null struct in slot 0 in place of a
        /// closure.
        /// </summary>
        public QValue FastParallelDo(IKernelLaunchParams @params, QLambdaExpression expr, params QValue[] args)
        {
            var mempool = cpuDevPool;
            var fd = expr.functionDescriptor;

            // Dynamic shared memory size is copied only for kernels flagged UseDynamicMemory.
            if ((fd.flags & FunctionFlags.UseDynamicMemory) > 0)
                @params.sharedMemSize = fd.sharedMemSize;

            int numArgsToSet = 4;
            
            var mat1 = (HyMatrix)args[0].value;
            var scalar = (double)args[1].value;
            var mat2 = (HyMatrix)args[2].value;

            // Each matrix is moved to the CPU pool only when it is not already there, before its
            // dimensions and data are bound.
            if (mat1.IsTransferNeeded(mempool))
                mat1.TransferTo(mempool, null, false);

            if (mat2.IsTransferNeeded(mempool))
                mat2.TransferTo(mempool, null, false);


            @params.SetArg(0, (HyStruct)null);
            @params.SetArg(1, mat1.dims, mat1);
            @params.SetArg(2, scalar);
            @params.SetArg(3, mat2.dims, mat2);
            @params.SetArgCount(numArgsToSet);

            // Launched directly on the primary device without a command. Results reach the caller
            // only through the matrices, so Empty is returned.
            mempool.PrimaryDevice.LaunchKernel(@params, null, null);
            return QValue.Empty;
        }
        #endregion
    }
}
