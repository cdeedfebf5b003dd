/*
 * Launches data-parallel kernel functions over a one- to three-dimensional index range.
 * AtomicParallelDo reads the extents (and optional block sizes) from args[0] and the kernel lambda
 * from the last argument. It lets the load balancer pick a kernel and a computation unit, then
 * works out block and grid shapes, padding the extents and switching to a "__prime" kernel variant
 * where needed. SetKernelParams binds the closure and the remaining arguments, and the launch runs
 * either directly (fast mode) or through a Command. ParallelDo and SerialDo either queue a
 * ReorderableCommand on globalSchedulingQueue or run the atomic path at once, while PinnableAccess
 * issues queued work that touches a pinnable before the host syncs it.
 */
#define HYPERION_LOG
using System;
using System.Linq;
using System.Reflection;
using OpenTK.Graphics.OpenGL;

using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.LoadBalancer;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataStructures;

namespace Quasar.HyperionEngine
{

    public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable
    {

        /// <summary>
        /// Expected layout of args: args[0] is the range specification, args[1] up to the
        /// next-to-last are the kernel inputs (bound from offset 1 in SetKernelParams), and the
        /// last entry holds the kernel lambda. The result is QValue.Empty, a single output value,
        /// or a QMultiVarRef when the kernel declares several outputs.
        /// </summary>
        public QValue AtomicParallelDo(params QValue[] args)
        {

            QValue kernelRangeSpec = args[args.Length - 1];
            // The first argument is the range specification: a scalar, a row vector of up to three
            // extents, or a two-row matrix that also carries block sizes.
            QValue matA = args[0];

            //----------------------------------------------
            // Launch the kernel

            int dims1, dims2, dims3;
            // new: offsets for each dimension
            int startOffs1 = 0, startOffs2 = 0, startOffs3 = 0;
            // The startOffs values end up as the block dimensions passed to SetBlockDims. A
            // startOffs1 of 0 later means "no block size given, compute a default", and bOffsets
            // records that the specification supplied block sizes.
            bool bOffsets = false;
            switch (matA.type)
            {
                case QValue.Types.QVT_MATRIX:
                    // BeginRead is called before the raw data is read, and the entries are
                    // converted to float. Each component is then truncated by the (int) casts, so
                    // 3.7 becomes 3.
                    HyMatrix A = (HyMatrix)(matA.value);
                    A.BeginRead();
                    float[] fdata = (float[])Quasar.Computations.Math.GenericTypes.Cast(A.raw, typeof(float));
                    // A one-dimensional column (numdims 1, dim2 1, more than one element) is
                    // treated as two-dimensional, so it takes the block-size branch below instead
                    // of the row-vector branch.
                    int ndims = (A.numdims == 1 && A.dim2 == 1 && A.numel > 1) ? 2 : A.numdims;
                    if (ndims == 1 && A.dim1 == 1) // row-vector
                    {
                        // Example: the row vector [64 32] gives dims 64x32x1, while a single
                        // element [10] gives 10x1x1. No block sizes are read, so startOffs stays
                        // 0.
                        dims1 = (int)fdata[0];
                        dims2 = A.numel > 1 ? (int)fdata[1] : 1;
                        dims3 = A.numel > 2 ? (int)fdata[2] : 1;
                        // Only indices 0 to 2 are read above, so this check rejects a
                        // specification with four or more entries after the extents have been
                        // taken.
                        if (A.numel > 3)
                        {
                            throw new ArgumentException(String.Format("(parallel_do) parallel_do: the specification has {0} > 3 entries!", A.numel));
                        }
                    }
                    else if (ndims == 2)
                    {
                        // treat as a matrix {y, x}
                        dims1 = (int)fdata[0]; // {rows, cols}
                        // The extents come from flat positions 0 to 2, limited by dim2, and the
                        // block sizes from positions dim2 to dim2+2. Components missing from a
                        // narrow specification default to 1. Example: a column [100; 10] (dim2 1)
                        // gives dims 100x1x1 and block 10x1x1.
                        dims2 = (A.dim2 > 1) ? (int)fdata[1] : 1;
                        dims3 = (A.dim2 > 2) ? (int)fdata[2] : 1;
                        startOffs1 = (int)fdata[A.dim2];
                        startOffs2 = (A.dim2 > 1) ? (int)fdata[A.dim2+1] : 1;
                        startOffs3 = (A.dim2 > 2) ? (int)fdata[A.dim2 + 2] : 1;
                        bOffsets = true;
                    }
                    else
                    {
                        // Any other shape, such as a cube or a row vector that is neither of the
                        // accepted forms, is rejected here.
                        throw new ArgumentException(String.Format("(parallel_do) The specification must be a {{columns}} row vector or a {{height, width}} matrix! (given: {0} dims)", A.numdims));
                    }
                    break; // matrix
                // A scalar n launches a 1 x n x 1 range with no block sizes, so n = 500 gives
                // 1x500x1.
                case QValue.Types.QVT_SCALAR:
                    dims1 = 1;
                    dims2 = Convert.ToInt32(matA.value);
                    dims3 = 1;
                    break; // real
                default:
                    throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
            }

            // Zero extents are allowed and lead to the N == 0 path below; only negative extents
            // are rejected.
            if (dims1 < 0 || dims2 < 0 || dims3 < 0)
            {
                throw new InvalidOperationException(string.Format("(parallel_do) one of the loop dimensions is negative (got {0}x{1}x{2})!", dims1, dims2, dims3));
            }

            QLambdaExpression kernelRef = kernelRangeSpec.value as QLambdaExpression;
            // The kernel must be a lambda whose descriptor is marked as a kernel function; a plain
            // function reference or a missing descriptor ends here.
            if (kernelRef == null || kernelRef.functionDescriptor == null || kernelRef.functionDescriptor.functionType != FunctionTypes.KernelFunction)
            {
                throw new InvalidOperationException("(parallel_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");
            }

            FunctionDescriptor kernelFn = kernelRef.functionDescriptor;

            // swap for IMT
            if (kernelFn.flags.HasFlag(FunctionFlags.RowVectorKernel) && dims2 == 1)
            {
                // For a row-vector kernel whose range has dims2 == 1, the first non-unit extent is
                // moved into dims2, together with its block size. Example: 100x1x1 becomes
                // 1x100x1, and 1x1x50 becomes 1x50x1.
                if (dims1 > 1)
                {
                    Math2.Swap(ref dims1, ref dims2);
                    Math2.Swap(ref startOffs1, ref startOffs2);
                }
                else if (dims3 > 1)
                {
                    Math2.Swap(ref dims3, ref dims2);
                    Math2.Swap(ref startOffs3, ref startOffs2);
                }
            }
            else if (kernelFn.flags.HasFlag(FunctionFlags.ColVectorKernel) && dims1 == 1)
            {
                // A column-vector kernel with dims1 == 1 swaps dims1 and dims3, so 1x5x7 becomes
                // 7x5x1. Its block sizes move the same way.
                Math2.Swap(ref dims1, ref dims3);
                Math2.Swap(ref startOffs1, ref startOffs3);
            }
            
            // N is only tested for zero, to decide whether a launch happens at all.
            int N = dims1 * dims2 * dims3;
            if (N == 0)
            {
                // no computations to perform - very simple. 
                if (kernelFn.outArgs.Length == 0 || kernelRef.closure == null)
                {
                    // This is the case of no work and nothing to collect.
                    return QValue.Empty;
                }
            }
            else
            {
                IComputeKernel kernelItem;
                IComputationDevice device;
                IComputationUnit targetUnit;
                bool bPrimeKernel = false;
                SchedulingParams sp = new SchedulingParams() { dims = new int[] { dims1, dims2, dims3, 1 } };

                (inFastMode ? fastLoadBalancer : kernelLoadBalancer).LoadBalance(kernelFn, sp.dims, new int[] { startOffs1, startOffs2, startOffs3 }, args, out kernelItem, out targetUnit);
                
                // The load balancer, chosen by inFastMode, has filled kernelItem and targetUnit;
                // the device and its memory pool follow from the chosen unit.
                device = targetUnit.Device;

                var targetDevPool = GetDeviceMemoryPool(device, MemoryPool.Device);

                // The per-unit thread limit feeds both the default block shape and the small-block
                // workaround. When startOffs1 is 0 (scalar or row-vector specification),
                // CalculateBlockShape replaces all three startOffs values with a computed block.
                int nativeMaxThreads = kernelItem.GetMaxThreadsPerBlock(targetUnit);

                // calculate default block size
                if (startOffs1 == 0)
                {
                    // no thread position offsets given, compute default block shape
                    BlockDimensioning.CalculateBlockShape(targetUnit, nativeMaxThreads, kernelFn.flags.HasFlag(FunctionFlags.RowVectorKernel), kernelFn.ndims, dims1, dims2, dims3, out startOffs1, out startOffs2, out startOffs3);

                    // The workaround runs only on GPU units. It may change both the extents and
                    // the block, and it may ask for the prime kernel; the prime variant is allowed
                    // only when the kernel lacks NoPrimeFunction.
                    if (IsGPU(targetUnit))
                    {
                        BlockDimensioning.SmallBlockSizeWorkaround(targetUnit, nativeMaxThreads, kernelFn.flags.HasFlag(FunctionFlags.RowVectorKernel), !kernelFn.flags.HasFlag(FunctionFlags.NoPrimeFunction), kernelFn.ndims, ref dims1, ref dims2, ref dims3, ref startOffs1, ref startOffs2, ref startOffs3, out bPrimeKernel);

                        if (bPrimeKernel)
                        {
                            // The prime variant is looked up by the symbol name plus "__prime".
                            // Because bPrimeKernel is set, the launch below passes sp.dims to it
                            // as the first argument, so it knows the real extents.
                            kernelItem = FindKernel(device, kernelFn.declaring_module, kernelFn.symbol_name + "__prime", true);
                        }
                    }
                }
                else if (dims1 % startOffs1 > 0 || dims2 % startOffs2 > 0 || dims3 % startOffs3 > 0)
                {
                    if (!IsGPU(targetUnit))
                    {
                        if (bOffsets)
                        {
                            if (dims1 == 1 && dims3 == 1)
                            {
                                // For a 1 x n x 1 range only dims2 is rounded up to a multiple of
                                // its block. Example: dims2 100 with block 16 gives (100+15)/16*16
                                // = 112.
                                dims2 = (dims2 + startOffs2 - 1) / startOffs2 * startOffs2;
                            }
                            else
                            {
                                // Each extent is rounded up to the next multiple of its block
                                // size: 30x30x1 with block 8x8x1 gives 32x32x1.
                                dims1 = (dims1 + startOffs1 - 1) / startOffs1 * startOffs1;
                                dims2 = (dims2 + startOffs2 - 1) / startOffs2 * startOffs2;
                                dims3 = (dims3 + startOffs3 - 1) / startOffs3 * startOffs3;
                            }
                        }
                        else if (dims1 == 1 && dims3 == 1) // IMT task
                        {
                            int warpSize = Math2.NextPow2(nativeMaxThreads) >> 1;
                            int r = dims2;
                            r += (warpSize-1);
                            r &= ~(warpSize-1);
                            dims2 = r;
                        }
                        else
                        {
                            if (dims1 > 31)
                            {
                                dims1 = ((dims1 + 31) & (~31));
                            }
                            else if (dims1 > 15)
                            {
                                dims1 = ((dims1 + 15) & (~15));
                            }
                            else if (dims1 > 3)
                            {
                                dims1 = ((dims1 + 3) & (~3));
                            }

                            if (dims2 > 31)
                            {
                                dims2 = ((dims2 + 31) & (~31));
                            }
                            else if (dims2 > 15)
                            {
                                dims2 = ((dims2 + 15) & (~15));
                            }
                            else if (dims2 > 3)
                            {
                                dims2 = ((dims2 + 3) & (~3));
                            }

                            if (dims3 > 31)
                            {
                                dims3 = ((dims3 + 31) & (~31));
                            }
                            else if (dims3 > 15)
                            {
                                dims3 = ((dims3 + 15) & (~15));
                            }
                            else if (dims3 > 3)
                            {
                                dims3 = ((dims3 + 3) & (~3));
                            }
                        }

                        // A change from the extents saved in sp.dims means the padded grid has
                        // threads beyond the real range. In that case the prime kernel is chosen,
                        // which receives the true extents, unless the kernel is marked
                        // NoPrimeFunction.
                        if (dims1 != sp.dims[0] || dims2 != sp.dims[1] || dims3 != sp.dims[2])
                        {
                            if (!kernelFn.flags.HasFlag(FunctionFlags.NoPrimeFunction))
                            {
                                bPrimeKernel = true;
                                kernelItem = FindKernel(device, kernelFn.declaring_module, kernelFn.symbol_name + "__prime", true);

                                // When the specification gave no block sizes, the block shape is
                                // recomputed for the padded extents.
                                if (!bOffsets)
                                {
                                    BlockDimensioning.CalculateBlockShape(targetUnit, nativeMaxThreads, kernelFn.flags.HasFlag(FunctionFlags.RowVectorKernel), kernelFn.ndims, dims1, dims2, dims3, out startOffs1, out startOffs2, out startOffs3);
                                }
                            }
                        }
                    }
                    else
                    {
                        // On a GPU the extents must already be exact multiples of the requested
                        // block, because no padding happens there.
                        throw new InvalidOperationException(string.Format("(parallel_do) The data dimensions ({0}x{1}x{2}) must be a multiple of the block dimensions ({3}x{4}x{5}).", dims1, dims2, dims3, startOffs1, startOffs2, startOffs3));
                    }
                }

                // The launch parameters use the startOffs values as the block and the quotient of
                // extent by block as the grid. Example: dims 256x256x1 with block 16x16x1 gives a
                // 16x16x1 grid.
                var kernelParams = device.CreateKernelLaunchParams(kernelItem, kernelFn, targetUnit);
                kernelParams.SetBlockDims(startOffs1, startOffs2, startOffs3);
                kernelParams.SetGridDims(dims1 / startOffs1, dims2 / startOffs2, dims3 / startOffs3);

                // In fast mode the arguments are bound and transferred at once, and the kernel
                // runs on the pool's primary device. Otherwise a Command collects pins and the
                // launch, and it is disposed when the using block ends.
                if (inFastMode)
                {
                    // execute directly
                    SetKernelParams(null, kernelParams, kernelFn, kernelRef.closure, targetDevPool, args, 1, bPrimeKernel ? sp.dims : null);
                    // Passing sp.dims only for the prime kernel keeps the argument positions of a
                    // normal kernel unchanged.
                    targetDevPool.PrimaryDevice.LaunchKernel(kernelParams, null, null);
                }
                else
                {
                    using(Command genKernelCmd = CreateCommand(device))
                    {                
                        // The command path binds the same arguments, but the pins are added to
                        // genKernelCmd instead of being transferred immediately.
                        SetKernelParams(genKernelCmd, kernelParams, kernelFn, kernelRef.closure, targetDevPool, args, 1, bPrimeKernel ? sp.dims : null);
                        genKernelCmd.LaunchKernel(kernelParams);
                    }              
                }
            }

            // Output collection needs both declared outputs and a closure. The outputs are read
            // back from closure fields that carry the KernelOutputArgument flag.
            if (kernelFn.outArgs.Length > 0 && kernelRef.closure != null)
            {
                // BeginRead is called on the closure before any output field is read.
                kernelRef.closure.BeginRead();
                // The fields are matched to kernelFn.outArgs by position, in the order the
                // closure's field table yields them. i counts only flagged fields.
                QValue[] retVals = new QValue[kernelFn.outArgs.Length];
                int i = 0;
                foreach (var field in kernelRef.closure.TypeInfo.GetTypedObjectInfo().fields.Values)
                {
                    if ((field.flags & TypedFieldFlags.KernelOutputArgument) > 0)
                    {
                        // The current value is captured first; the field is then overwritten with
                        // a zero value of the same kind, so the next launch does not see the
                        // previous result.
                        retVals[i] = kernelRef.closure.GetValue((IComputationEngine)this, field.name);

                        // clear output
                        QValue clean;
                        switch (kernelFn.outArgs[i].typeId)
                        {
                            case KTypeId.scalar:
                                clean = new QValue(0.0);
                                break;

                            case KTypeId.iscalar:
                                // Integer scalar outputs are also reset with a double 0.0 value.
                                clean = new QValue(0.0);
                                break;

                            case KTypeId.cscalar:
                                clean = new QValue(default(Complex));
                                break;

                            case KTypeId.vecX:
                            case KTypeId.ivecX:
                                // A fixed-length real or integer vector output is reset to a 1 x L
                                // zero matrix, where L is the declared typeLength or 0 when no
                                // length is known.
                                clean = new QValue(matrixFactory.ConstantMatrix(AllocationFlags.Dedicated | AllocationFlags.DirtyHost, runtimeSettings.TypeEnvironment.NativeScalarType, 0.0, new int[] { 1, kernelFn.outArgs[i].type.typeLength.HasValue ? kernelFn.outArgs[i].type.typeLength.Value : 0}));
                                break;

                            case KTypeId.cvecX:
                                // Complex fixed-length vectors get a 1 x L matrix filled with the
                                // default Complex value (zero), using the same L rule as above.
                                clean = new QValue(matrixFactory.ConstantComplexMatrix(AllocationFlags.Dedicated | AllocationFlags.DirtyHost, runtimeSettings.TypeEnvironment.NativeComplexType, new Complex(), new int[] { 1, kernelFn.outArgs[i].type.typeLength.HasValue ? kernelFn.outArgs[i].type.typeLength.Value : 0}));
                                break;


                            default:
                                // Other output types cannot be reset. The value has already been
                                // read into retVals at this point, but the exception leaves the
                                // method before it returns.
                                throw new NotSupportedException();
                        }
                        // The zero value is written back and then disposed locally.
                        kernelRef.closure.SetValue((IComputationEngine)this, field.name, clean);
                        clean.Dispose();

                        // After the loop, a single output is returned as a plain value and several
                        // outputs are returned wrapped in a QMultiVarRef.
                        i++;
                    }
                }

                // previously, I tried passing back multiple references, but the client couldn't handle it very well.
                return (retVals.Length == 1) ? retVals[0] : new QMultiVarRef(retVals);
            }

            // This is reached after a launch when the kernel has no outputs or no closure.
            return QValue.Empty;
        }

        /// <summary>
        /// A unit counts as a GPU only when it answers the UnitType property query with
        /// UnitTypes.GPU. A unit that does not report its type is treated as non-GPU.
        /// </summary>
        private bool IsGPU(IComputationUnit targetUnit)
        {
            PropertyVal<UnitTypes> uprop = new PropertyVal<UnitTypes>();
            if (targetUnit.QueryProperty(UnitProperties.UnitType, uprop))
            {
                return (uprop.val == UnitTypes.GPU);
            }
            return false;
        }

        /// <summary>
        /// Sets up kernel parameters for launching.
        /// </summary>
        /// <param name="targetDevPool">The device memory pool for argument binding</param>
        /// <param name="args">The actual arguments being passed from the runtime.</param>
        /// <param name="offset">The index of the first argument</param>
        private void SetKernelParams(Command cmd, IKernelLaunchParams @params, FunctionDescriptor kf, QTypedObject closureArgs, DeviceMemoryPool targetDevPool, QValue[] args, int offset, int[] explicitDims)
        {
            // Arguments are bound in a fixed order: the optional explicit extents, then the
            // closure slot, then one entry per kernel input. pidx tracks the next slot, and its
            // final value becomes the argument count. Any failure is rethrown as an
            // ApplicationException that carries only the kernel name, the module and the original
            // message.
            try
            {
                // pass shared memory allocation requirements

                if (kf.flags.HasFlag(FunctionFlags.UseSharedMemory))
                {
                    // The shared-memory size is set only for kernels flagged UseSharedMemory;
                    // otherwise the parameters keep whatever value they had.
                    @params.sharedMemSize = (int?)kf.sharedMemSize;
                }

                // Add additional, implicit parameters first
                int pidx = 0;
                HyMatrix matIn;
                HyComplexMatrix cMatIn;

                if (explicitDims != null)
                {
                    // Prime kernels take the real extents as argument 0, which shifts every other
                    // argument by one slot.
                    @params.SetArg(pidx++, explicitDims);
                }

                if (closureArgs == null)
                {
                    // Without a closure, a default HyStruct still occupies the closure slot, so
                    // the input arguments always start at the same position.
                    @params.SetArg(pidx++, default(HyStruct));
                }
                else
                {
                    IPinnableObject pinClosure = (IPinnableObject)closureArgs;
                    // schedule closureArgs parameter transfers
                    bool bKernelMode = true;
                    if (!inFastMode)
                    {
                        // In command mode the closure is only registered with the command for the
                        // device pool; the command carries out the transfer.
                        cmd.Add(Pin.Get(pinClosure, targetDevPool, bKernelMode), MemoryPool.Device);
                    }
                    else
                    {
                        // In fast mode the closure is copied to the target pool only when it needs
                        // a transfer. It is then marked dirty on the device, because the kernel
                        // may write output fields into it.
                        if (pinClosure.IsTransferNeeded(targetDevPool))
                        {
                            pinClosure.TransferTo(targetDevPool, null, false);
                        }

                        // best would be to determinate this later on when we know if an output closureArg is present
                        if (bKernelMode)
                        {
                            pinClosure.MarkDirty(targetDevPool);
                        }
                    }

                    @params.SetArg(pidx++, (HyStruct)closureArgs);
                }

                for (int i = 0; i < kf.inArgs.Length; i++)
                {
                    ArgumentDecl kernelArgSpec = kf.inArgs[i];
                    // offset skips the leading arguments; AtomicParallelDo passes 1, so kernel
                    // input i comes from args[i + 1].
                    QValue val = args[i + offset];

                    // try to do some constant interpolation...
                    IPinnableObject pinObj = val.value as IPinnableObject;
                    // sourceDevice starts as the target device pool and is replaced by the texture
                    // pool for hardware-texture arguments.
                    DeviceMemoryPool sourceDevice = targetDevPool;

                    // logTarget is a shared field that names the argument currently being bound,
                    // in the form "kernel$argument".
                    logTarget = kf.name + "$" + kernelArgSpec.name;

                    if (kernelArgSpec.type != null)
                    {
                        // When the strict type check fails, a few combinations are still accepted:
                        // a real matrix for vec or vecX, a typed object for vec, and a complex
                        // matrix for cvec or cvecX. Anything else raises the type-mismatch error.
                        if (!val.CompliesWithTypeSpec(kernelArgSpec.type))
                        {
                            if (!((val.type == QValue.Types.QVT_MATRIX && (kernelArgSpec.typeId == KTypeId.vec || kernelArgSpec.typeId == KTypeId.vecX)) || (val.type == QValue.Types.QVT_TYPEDOBJECT && kernelArgSpec.typeId == KTypeId.vec) || (val.type == QValue.Types.QVT_COMPLEXMATRIX && (kernelArgSpec.typeId == KTypeId.cvec || kernelArgSpec.typeId == KTypeId.cvecX))))
                            {
                                throw new ArgumentException(String.Format("(parallel_do) {0}: argument '{1}' should have type '{2}' (got: '{3}')!", kf.name, kernelArgSpec.name, kernelArgSpec.type.ToString(), val.TypeName));
                            }
                        }

                        if (kernelArgSpec.typeId == KTypeId.vecX || kernelArgSpec.typeId == KTypeId.ivecX || kernelArgSpec.typeId == KTypeId.cvecX)
                        {
                            // A const fixed-length vector is passed by value from host memory in
                            // the switch below. Clearing pinObj therefore skips all pinning and
                            // device transfers for it.
                            if (kernelArgSpec.type.access_modifier.HasFlag(AccessModifiers.@const))
                            {
                                // direct referenece to the native object required. Drop the injection
                                pinObj = null;
                            }
                        }
                    }

                    // Arguments marked for hardware texture access must be real matrices. If the
                    // device has a texture pool, the matrix is bound from that pool, and its
                    // channel count is set from the filter mode: 2 for nearest, 4 for linear,
                    // otherwise 1.
                    if ((kernelArgSpec.type.access_modifier & (AccessModifiers.hwtex_linear | AccessModifiers.hwtex_nearest | AccessModifiers.hwtex_any)) > 0)
                    {
                        if (val.type != QValue.Types.QVT_MATRIX)
                        {
                            throw new ArgumentException(String.Format("(parallel_do) {0}: argument '{1}' should be a vec/mat/cube in order to support hardware texture mapping!", kf.name, kernelArgSpec.name));
                        }

                        if (TryGetDeviceMemoryPool(sourceDevice.PrimaryDevice, MemoryPool.TextureMem, out var texPool))
                        {
                            sourceDevice = texPool;
                            var matrix = (HyMatrix)pinObj;

                            if ((kernelArgSpec.type.access_modifier & AccessModifiers.hwtex_nearest) > 0)
                            {
                                matrix.numTextureChannels = 2;
                            }
                            else if ((kernelArgSpec.type.access_modifier & AccessModifiers.hwtex_linear) > 0)
                            {
                                matrix.numTextureChannels = 4;
                            }
                            else
                            {
                                matrix.numTextureChannels = 1;
                            }
                        }
                    }
                    
                    // Pinnable values are made resident where the kernel will read them, except
                    // for object-typed arguments, which are passed as retained QValues instead.
                    if (pinObj != null && kernelArgSpec.typeId != KTypeId.@object)
                    {
                        // The marshal size is queried only for the scheduler log line that
                        // follows.
                        pinObj.QueryMarshalSize(1, out long sz);

                        Log(LogMsg.Scheduler, "Objref {0} size {1} mode {2}", pinObj.GetOid(), sz, kernelArgSpec.type.access_modifier & (AccessModifiers.@out | AccessModifiers.@const));

                        if (!inFastMode)
                        {
                            // In command mode the pin's read/write mode comes from the argument's
                            // access modifiers, and the pin is registered under the source pool,
                            // which may be the texture pool.
                            cmd.Add(Pin.Get(pinObj, sourceDevice, Pin.GetRWMode(kernelArgSpec.type.access_modifier)), sourceDevice.Pool);
                        }
                        else
                        {
                            // Fast mode: the data is transferred if the target copy is stale, with
                            // the out flag passed to TransferTo. Otherwise device memory is
                            // allocated if it is missing. Every non-const argument is then marked
                            // dirty on the device, since the kernel may modify it.
                            if (pinObj.IsTransferNeeded(sourceDevice))
                            {
                                pinObj.TransferTo(sourceDevice, null, kernelArgSpec.type.access_modifier.HasFlag(AccessModifiers.@out));
                            }
                            else if (!pinObj.MemResource.IsAllocated(sourceDevice.id_first))
                            {
                                pinObj.AcquireDeviceResources(sourceDevice);
                            }

                            if ((kernelArgSpec.type.access_modifier & AccessModifiers.@const) == 0)
                            {
                                pinObj.MarkDirty(sourceDevice);
                            }
                        }
                    }

                    // pass texture object references, if used.
                    if (sourceDevice.Pool == MemoryPool.TextureMem)
                    {
                        // Texture arguments are bound by name, together with their access
                        // modifiers and the maximum dimension count, in addition to the positional
                        // argument set below.
                        @params.SetArgTextureParams(kernelArgSpec.name, kernelArgSpec.type.access_modifier, pinObj, sourceDevice, kernelArgSpec.type.max_dims);
                    }

                    // pass constant memory pointers, if used.
                    if ((kernelArgSpec.type.access_modifier & AccessModifiers.hwconst) > 0)
                    {
                        // Arguments flagged hwconst are additionally bound by name to constant
                        // memory.
                        @params.SetArgConstMem(kernelArgSpec.name, pinObj, sourceDevice);
                    }

                    switch (kernelArgSpec.typeId)
                    {
                        case KTypeId.scalar:
                            if (val.type == QValue.Types.QVT_SCALAR)
                            {
                                // Real scalars are always passed as double.
                                @params.SetArg(pidx++, (double)val.value);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.iscalar:
                            if (val.type == QValue.Types.QVT_SCALAR)
                            {
                                // An integer scalar without precision flags is passed as a 32-bit
                                // int, so 3.0 becomes 3. With precision flags, it is passed
                                // together with the raw type that the type environment resolves
                                // for it.
                                if ((kernelArgSpec.type.flags & (QTypeInfo.Flags.Integer_PrecisionMask)) == 0)
                                {
                                    @params.SetArg(pidx++, Convert.ToInt32(val.value)); // basic type
                                }
                                else
                                {
                                    @params.SetArg(pidx++, val.value, kernelArgSpec.type.GetRawType(this.runtimeSettings.TypeEnvironment));
                                }
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }

                            break;

                        case KTypeId.cscalar:
                            if (val.type == QValue.Types.QVT_COMPLEXSCALAR)
                            {
                                @params.SetArg(pidx++, (Complex)val.value);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }

                            break;

                        case KTypeId.vec:
                            if (val.type == QValue.Types.QVT_MATRIX || val.type == QValue.Types.QVT_TYPEDOBJECT)
                            {
                                matIn = (HyMatrix)(val.value);
                                // A vector is passed as a one-element size array holding numel,
                                // plus the matrix itself. numel is narrowed from long with
                                // Math2.LongToInt.
                                @params.SetArg(pidx++, new int[] { Math2.LongToInt(matIn.numel) }, matIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.mat:
                            if (val.type == QValue.Types.QVT_MATRIX || val.type == QValue.Types.QVT_TYPEDOBJECT)
                            {
                                matIn = (HyMatrix)(val.value);

                                // A mat argument accepts at most two dimensions and passes {dim1,
                                // dim2}; a cube accepts at most three and passes {dim1, dim2,
                                // dim3}.
                                if (matIn.numdims > 2)
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }
                                @params.SetArg(pidx++, new int[] { matIn.dim1, matIn.dim2 }, matIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.cube: // temporary - should be arbitrary dims
                            if (val.type == QValue.Types.QVT_MATRIX || val.type == QValue.Types.QVT_TYPEDOBJECT)
                            {
                                matIn = (HyMatrix)(val.value);

                                if (matIn.numdims > 3)
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }

                                @params.SetArg(pidx++, new int[] { matIn.dim1, matIn.dim2, matIn.dim3 }, matIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.ncube:
                            if (val.type == QValue.Types.QVT_MATRIX || val.type == QValue.Types.QVT_TYPEDOBJECT)
                            {

                                matIn = (HyMatrix)(val.value);

                                // An ncube passes its dimension list padded or truncated to the
                                // declared max_dims by GetDims. Example: dims [4,5] with max_dims
                                // 3 gives [4,5,1].
                                @params.SetArg(pidx++, GetDims(matIn.dims, kernelArgSpec.type.max_dims), matIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.vecX:
                            {
                                // typeLength.Value throws on a declaration without a length, and
                                // the catch below rewraps that exception. A matrix whose element
                                // count differs from the length is rejected.
                                int vecLen = kernelArgSpec.type.typeLength.Value;

                                if (val.type == QValue.Types.QVT_MATRIX)
                                {
                                    matIn = val.value as HyMatrix;

                                    if (matIn.numel != vecLen)
                                    {
                                        throw new ArgumentException(string.Format("Argument '{0}': vector length {1} does not match the specification {2}!", kernelArgSpec.name, matIn.numel, vecLen));
                                    }

                                    // A non-const fixed-length vector is passed as a unified
                                    // pointer into the target pool. A const one is read on the
                                    // host and passed as a raw pointer of its element type.
                                    if ((kernelArgSpec.type.access_modifier & AccessModifiers.@const) == 0)
                                    {
                                        @params.SetArg(pidx++, matIn.GetUnifiedPointer(targetDevPool));
                                    }
                                    else
                                    {
                                        matIn.BeginRead();

                                        switch (matIn.elemTypeId)
                                        {
                                            case MatrixElemTypeId.Single:
                                                @params.SetArg(pidx++, matIn.raw_ptr<float>());
                                                break;
                                            case MatrixElemTypeId.Half:
                                                @params.SetArg(pidx++, matIn.raw_ptr<HalfFloat>());
                                                break;
                                            case MatrixElemTypeId.Double:
                                                @params.SetArg(pidx++, matIn.raw_ptr<double>());
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }
                            }
                            break;

                        case KTypeId.ivecX:
                            {
                                int vecLen = kernelArgSpec.type.typeLength.Value;

                                if (val.type == QValue.Types.QVT_MATRIX)
                                {
                                    matIn = val.value as HyMatrix;

                                    if (matIn.numel != vecLen)
                                    {
                                        throw new ArgumentException(string.Format("Argument '{0}': vector length {1} does not match the specification {2}!", kernelArgSpec.name, matIn.numel, vecLen));
                                    }

                                    if ((kernelArgSpec.type.access_modifier & AccessModifiers.@const) == 0)
                                    {
                                        @params.SetArg(pidx++, matIn.GetUnifiedPointer(targetDevPool));
                                    }
                                    else
                                    {
                                        matIn.BeginRead();

                                        switch (matIn.elemTypeId)
                                        {
                                            case MatrixElemTypeId.Single:
                                            case MatrixElemTypeId.Double:
                                            case MatrixElemTypeId.Half:
                                                // For an integer fixed-length vector stored as
                                                // floating point, the data is converted to an int
                                                // array by GenericTypes.Cast; the other element
                                                // types pass their raw pointer.
                                                @params.SetArg(pidx++, (int[])GenericTypes.Cast(matIn.raw, typeof(int)));
                                                break;
                                            case MatrixElemTypeId.Int8:
                                                @params.SetArg(pidx++, matIn.raw_ptr<sbyte>());
                                                break;
                                            case MatrixElemTypeId.UInt8:
                                                @params.SetArg(pidx++, matIn.raw_ptr<byte>());
                                                break;
                                            case MatrixElemTypeId.Int16:
                                                @params.SetArg(pidx++, matIn.raw_ptr<short>());
                                                break;
                                            case MatrixElemTypeId.UInt16:
                                                @params.SetArg(pidx++, matIn.raw_ptr<ushort>());
                                                break;
                                            case MatrixElemTypeId.Int32:
                                                @params.SetArg(pidx++, matIn.raw_ptr<int>());
                                                break;
                                            case MatrixElemTypeId.UInt32:
                                                @params.SetArg(pidx++, matIn.raw_ptr<uint>());
                                                break;
                                            case MatrixElemTypeId.Int64:
                                                @params.SetArg(pidx++, matIn.raw_ptr<long>());
                                                break;
                                            case MatrixElemTypeId.UInt64:
                                                @params.SetArg(pidx++, matIn.raw_ptr<ulong>());
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }
                            }

                            break;

                        case KTypeId.cvec:
                            if (val.type == QValue.Types.QVT_COMPLEXMATRIX)
                            {
                                cMatIn = (HyComplexMatrix)(val.value);
                                // Complex vectors follow the same size-array scheme as the real
                                // ones: {numel} for cvec, {dim1, dim2} for cmat and {dim1, dim2,
                                // dim3} for ccube.
                                @params.SetArg(pidx++, new int[] { Math2.LongToInt(cMatIn.numel) }, cMatIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.cmat:
                            if (val.type == QValue.Types.QVT_COMPLEXMATRIX)
                            {
                                cMatIn = (HyComplexMatrix)(val.value);

                                if (cMatIn.numdims > 2)
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }

                                @params.SetArg(pidx++, new int[] { cMatIn.dim1, cMatIn.dim2 }, cMatIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.ccube: // temporary - should be arbitrary dims
                            if (val.type == QValue.Types.QVT_COMPLEXMATRIX)
                            {
                                cMatIn = (HyComplexMatrix)(val.value);

                                if (cMatIn.numdims > 3)
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }

                                @params.SetArg(pidx++, new int[] { cMatIn.dim1, cMatIn.dim2, cMatIn.dim3 }, cMatIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.cncube:
                            if (val.type == QValue.Types.QVT_COMPLEXMATRIX)
                            {                               
                                cMatIn = (HyComplexMatrix)(val.value);

                                @params.SetArg(pidx++, GetDims(cMatIn.dims, kernelArgSpec.type.max_dims), cMatIn);
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.cvecX:
                            {
                                int vecLen = kernelArgSpec.type.typeLength.Value;

                                if (val.type == QValue.Types.QVT_COMPLEXMATRIX)
                                {
                                    cMatIn = val.value as HyComplexMatrix;

                                    if (cMatIn.numel != vecLen)
                                    {
                                        throw new ArgumentException(string.Format("Argument '{0}': vector length {1} does not match the specification {2}!", kernelArgSpec.name, cMatIn.numel, vecLen));
                                    }

                                    if ((kernelArgSpec.type.access_modifier & AccessModifiers.@const) == 0)
                                    {
                                        // As with vecX, a non-const complex vector is passed as a
                                        // unified pointer. A const one passes a host pointer:
                                        // single or double complex as such, and any other element
                                        // type as half-precision complex.
                                        @params.SetArg(pidx++, cMatIn.GetUnifiedPointer(targetDevPool));
                                    }
                                    else
                                    {
                                        cMatIn.BeginRead();
                                        if (cMatIn.elemTypeId == MatrixElemTypeId.SingleComplex)
                                        {
                                            @params.SetArg(pidx++, cMatIn.raw_ptr<FltComplex>());
                                        }
                                        else if (cMatIn.elemTypeId == MatrixElemTypeId.DoubleComplex)
                                        {
                                            @params.SetArg(pidx++, cMatIn.raw_ptr<Complex>());
                                        }
                                        else
                                        {
                                            @params.SetArg(pidx++, cMatIn.raw_ptr<HalfFltComplex>());
                                        }
                                    }
                                }
                                else
                                {
                                    throw UnsupportedArgumentType(kernelArgSpec);
                                }
                            }
                            break;

                        case KTypeId.typed_object:
                            if (val.type == QValue.Types.QVT_TYPEDOBJECT)
                            {
                                HyStruct sIn = val.value as HyStruct;

                                if (sIn == null)
                                {
                                    // A typed-object value that is not a HyStruct is bound as a
                                    // null struct rather than rejected.
                                    @params.SetArg(pidx++, (HyStruct)null);
                                }
                                else
                                {
                                    // A struct whose type compares as DoesnotComply or worse
                                    // against the declaration is rejected.
                                    if (sIn.TypeInfo.CompareToSpecification(kernelArgSpec.type) >= TypeComparisonResult.DoesnotComply)
                                    {
                                        throw UnsupportedArgumentType(kernelArgSpec);
                                    }
                                    // A struct that needs marshalling can be passed only when the
                                    // declared type is a pointer type.
                                    if (!kernelArgSpec.type.IsPointer && (sIn.TypeInfo.GetTypedObjectInfo().flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) > 0)
                                    {
                                        throw new ArgumentException(string.Format("Argument '{0}': non-blittable type '{1}' must be passed by reference when calling a device function. " +
                                            "Consider changing the type to '^{1}'.",
                                            kernelArgSpec.name, kernelArgSpec.type.ToString()));
                                    }

                                    @params.SetArg(pidx++, sIn);
                                }
                            }
                            else
                            {
                                throw UnsupportedArgumentType(kernelArgSpec);
                            }
                            break;

                        case KTypeId.lambda_expression:
                            QLambdaExpression lambdaRef = (QLambdaExpression)val.value;
                            FunctionDescriptor lambdaFn = lambdaRef.functionDescriptor;
                            // A lambda argument must comply exactly with the declared function
                            // type. The error message reports the argument's position counted from
                            // 1.
                            if (lambdaFn.typeInfo.CompareToSpecification(kernelArgSpec.type) != TypeComparisonResult.Comply)
                            {
                                throw new InvalidOperationException(String.Format("Kernel function argument {0} has invalid type (expected: '{1}')!", i + 1, kernelArgSpec.type.ToString()));
                            }

                            // The lambda's closure is pinned only in command mode; fast mode binds
                            // the lambda without transferring its closure.
                            if (!inFastMode && lambdaRef.closure != null)
                                cmd.Add(Pin.Get((IPinnableObject)lambdaRef.closure, sourceDevice, false), targetDevPool.Pool);

                            @params.SetArg(pidx++, lambdaRef);
                            break;

                        case KTypeId.@object:
                            // Object arguments are retained before being handed to the launch
                            // parameters.
                            val.Retain();
                            @params.SetArg(pidx++, val);

                            break;

                        default:
                            throw UnsupportedArgumentType(kernelArgSpec);
                    }
                }
                // The final pidx covers the implicit arguments plus every bound input.
                @params.SetArgCount(pidx);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(String.Format("Kernel function '{0}' in '{1}': {2}", kf.name, kf.declaring_module, ex.Message));
            }
        }

        /// <summary>
        /// Before the host reads or writes a pinnable, any queued reorderable commands that depend
        /// on it are issued, but only when kernel reordering is on. After that, the host copy is
        /// synchronised through its pin, if one exists.
        /// </summary>
        public void PinnableAccess(IPinnable pinnable, ReadWriteModes rwMode)
        {
            if (allowKernelReordering)
            {
                globalSchedulingQueue.IssueAllDependencies(CoreUtils.ToEnumerable(pinnable), rwMode);
            }
            if (pinnable.Pin != null)
            {
                pinnable.Pin.SyncHost();
            }
        }

        /// <summary>
        /// With kernel reordering on, the launch is wrapped in a ReorderableCommand after the
        /// kernel lambda has been validated. It runs immediately only when the kernel has outputs,
        /// whose values the caller needs now, or when a GPU was assigned by hand. Otherwise it is
        /// queued and Empty is returned. With reordering off, AtomicParallelDo runs directly.
        /// </summary>
        [Function]
        public QValue ParallelDo(params QValue[] args)
        {
            if (allowKernelReordering)
            {
                QValue kernelRangeSpec = args[args.Length - 1];

                QLambdaExpression kernelRef = kernelRangeSpec.value as QLambdaExpression;
                if (kernelRef == null || kernelRef.functionDescriptor == null || kernelRef.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                {
                    throw new InvalidOperationException("(parallel_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");
                }
                FunctionDescriptor kernelFn = kernelRef.functionDescriptor;

                ReorderableCommand reorderableCommand = new ReorderableCommand(this, ReorderableCommand.CommandTypes.ParallelDo, kernelRef, args);

                // Launch(true) is used for kernels with outputs and for manually assigned
                // commands, so their results are returned rather than deferred.
                if (kernelFn.outArgs.Length > 0 || reorderableCommand.manualGpuAssignment)
                {
                    // do launch only
                    return reorderableCommand.Launch(true);
                }
                else
                {
                    globalSchedulingQueue.Add(reorderableCommand);
                    return QValue.Empty;
                }
            }
            else
            {
                return AtomicParallelDo(args);
            }
        }

        /// <summary>
        /// This follows the same queue-or-launch logic as ParallelDo, with the SerialDo command
        /// type. Only kernels with outputs launch at once, and without reordering the call goes to
        /// AtomicSerialDo.
        /// </summary>
        [Function]
        public QValue SerialDo(params QValue[] args)
        {
            if (allowKernelReordering)
            {
                QValue kernelRangeSpec = args[args.Length - 1];

                QLambdaExpression kernelRef = kernelRangeSpec.value as QLambdaExpression;
                if (kernelRef == null || kernelRef.functionDescriptor == null || kernelRef.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                {
                    throw new InvalidOperationException("(serial_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");
                }
                FunctionDescriptor kernelFn = kernelRef.functionDescriptor;

                ReorderableCommand reorderableCommand = new ReorderableCommand(this, ReorderableCommand.CommandTypes.SerialDo, kernelRef, args);
                
                if (kernelFn.outArgs.Length > 0)
                {
                    // do launch only
                    return reorderableCommand.Launch(true);
                }
                else
                {
                    globalSchedulingQueue.Add(reorderableCommand);
                    
                    return QValue.Empty;
                }
            }
            else
            {
                return AtomicSerialDo(args);
            }
        }

        // Helper functions
        static int[] GetDims(int[] dims, int max_dims)
        {
            // The input array itself is returned when its length already equals max_dims.
            // Otherwise a new array is built from the first min(max_dims, length) entries, with
            // the remaining slots set to 1. Example: [4,5,6,7] with max_dims 2 gives [4,5].
            if (dims.Length == max_dims)
                return dims;

            int[] pdims = new int[max_dims];
            System.Array.Copy(dims, pdims, Math.Min(max_dims, dims.Length));
            for (int i = dims.Length; i < pdims.Length; i++)
                pdims[i] = 1;
            return pdims;
        }

        /// <summary>
        /// This only builds the exception from the declaration's text; the callers throw it.
        /// </summary>
        static NotSupportedException UnsupportedArgumentType(ArgumentDecl kernelArgSpec)
        {
            return new NotSupportedException(String.Format("Passing variables of type '{0}' to kernel functions is not supported!", kernelArgSpec.ToString()));
        }


        /// <summary>
        /// This engine always reports no CPU engine.
        /// </summary>
        public IComputationEngine CpuEngine
        {
            get { return null; }
        }

        /// <summary>
        /// These properties expose the engine's runtime settings, runtime API and type cache.
        /// </summary>
        public RuntimeSettings RuntimeSettings { get { return runtimeSettings;  } }

        public RuntimeAPI RuntimeAPI { get { return runtimeAPI; } }

        public TypeCache TypeCache { get { return typeCache; } }
    }
}
