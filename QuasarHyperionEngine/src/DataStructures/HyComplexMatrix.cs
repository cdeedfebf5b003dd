#define HYPERION_LOG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Quasar.HyperionEngine.DataStructures
{
    using Computations;
    using Computations.Math;
    using Computations.Runtime;
    using DataFlow;
    using DataLayouts;
    using MemoryMgr;
    using MemoryResourceMgr;
    using Profiler;
    using Runtime;
    using Quasar.Utils;

    public class HyComplexMatrix : ComplexMatrix, IPinnableObject
    {
        #region Variables

        [NonSerialized]
        private readonly MemoryResource resource;
        [NonSerialized]
        private bool isDisposed = false;
        [NonSerialized]
        private HyGraph _graph;
        [NonSerialized]
        private int ext_ref_count;
        [NonSerialized]
        internal readonly MatrixElemTypeId elemTypeId;
        [NonSerialized]
        private readonly int oid;

        #endregion

        #region Construction/Destruction etc

        public HyComplexMatrix(ComputationEngine engine, System.Array elem, params int[] dims)
            : base(engine.TypeEnvironment.NativeComplexType, elem, dims)
        {
            resource = new MemoryResource(engine);
            elemTypeId = engine.TypeEnvironment.ComplexMatrixElemTypeId;
            FormattedLayout layout = engine.ManagedDevice.DeviceContext.GetPrimitiveTypeLayout(elemTypeId);

            if (elem != null)
            {
                resource.data[0].entitySize = layout.size;
                resource.data[0].ptr = engine.ManagedMemoryMgr.Wrap(elem, this);
                resource.data[0].isAllocated = true;
                resource.data[0].isUp2date = true;
                resource.data[0].isDirty = true;
            }
            else
            {
                resource.data[0].entitySize = layout.size;
            }

            this.ext_ref_count = 1;
            oid = engine.CreateOid();

            ComputationEngine.Log(LogMsg.Object, new Lazy<string>(() =>
                String.Format("oid {0}: create complex matrix {1}({2},{3},{4})", oid, GetTypeInfo(), dim1, dim2, dim3)));
        }

        #endregion

        #region Reference Handling

        #region Interface IRefCountable (override from ComplexMatrix.cs)

        public override void Addref()
        {
            ref_count++;
            ext_ref_count++;
#if HYPERION_LOG
            ComputationEngine.Log(LogMsg.Object, "oid {0}: increased reference count to (int: {1}, ext: {2})", oid, ref_count, ext_ref_count);
#endif
            if (_graph != null) _graph.Addref();
            Debug.Assert(ref_count > 0 && ext_ref_count > 0);
        }

        public override void Release()
        {
#if HYPERION_LOG
            ComputationEngine.Log(LogMsg.Object, "oid {0}: decreased reference count to (int: {1}, ext: {2})", oid, ref_count - 1, ext_ref_count - 1);
#endif
            ext_ref_count--;
            if (--ref_count == 0)
                Dispose();
            if (_graph != null) _graph.Release();
        }

        #endregion

        #endregion

        #region Matrix Access

        public override void BeginRead()
        {
            ComputationEngine.Current.PinnableAccess(this, ReadWriteModes.ReadOnly);
            DeviceMemoryPool target = DeviceMemoryPool.Managed;
            if (IsTransferNeeded(target))
                TransferTo(target, null, false);
            if (elem == null)
                AcquireDeviceResources(target);
        }

        public override void BeginWrite(BeginWriteModes beginWriteMode)
        {
            ComputationEngine.Current.PinnableAccess(this, beginWriteMode == BeginWriteModes.NoCopy ? ReadWriteModes.WriteOnly : ReadWriteModes.ReadWrite);
            DeviceMemoryPool target = DeviceMemoryPool.Managed;
            if (beginWriteMode != BeginWriteModes.NoCopy && IsTransferNeeded(target))
                TransferTo(target, null, false);
            if (elem == null)
                AcquireDeviceResources(target);
            this.MarkDirty(target);
        }

        public override ComplexMatrix Copy()
        {
            return Reshape(dims);
        }

        public override ComplexMatrix Reshape(params int[] new_dims)
        {
            if (Utils.Product(new_dims) != this.numel)
                throw new InvalidOperationException("'reshape': the number of elements may not change!");

            ComputationEngine engine = this.resource.engine;
            HyComplexMatrix copy = new HyComplexMatrix(engine, null, new_dims);
            if (engine.GlobalSchedulingQueue == null)
            {
                ReshapeHelper(copy);
            }
            else
            {
                engine.GlobalSchedulingQueue.Add(new ReorderableCommand(engine, new QValue[] { this, copy }, new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                    () => { ReshapeHelper(copy); return QValue.Empty; }));
            }
            return copy;
        }

        private void ReshapeHelper(HyComplexMatrix copy)
        {
            ComputationEngine engine = resource.engine;
            for (int i = 0; i < resource.NumDevices; i++)
            {
                if (resource.IsAllocated(i) && resource.IsDirty(i))
                {
                    TransferBufferTo(engine, copy, i);
                    return;
                }
            }
            for (int i = 0; i < resource.NumDevices; i++)
            {
                if (resource.IsAllocated(i))
                {
                    TransferBufferTo(engine, copy, i);
                    return;
                }
            }
        }

        /// <summary>
        /// Determines whether it is worthwhile to move the data to the given accelerator.
        /// </summary>
        static bool CheckAutoGPUTransferConditions(ComputationEngine engine, DeviceMemoryPool target, int elemSize, params int[] dims)
        {
            // Checking if A has more than 2048 elements ensures that the matrix is large enough for GPU to perform better.
            // This should be checked first, since it is a reasonably quick test.
            long nel = CoreUtils.Prod64(dims);
            if (nel < 2048)
                return false;

            // Checking the matrix size ensures that data transfer won't take up
            // too much time on the GPU.
            if (nel * elemSize >= 8388608L)
            {
                if (engine.RuntimeSettings.GPUSchedulingMode == GPUSchedulingMode.MaximizePerformance)
                    return target.GetMemoryMgr(engine).CanAllocate(nel * elemSize, AllocationFlags.None) != CanAllocateResults.Fail;
            }
            return true; // conditions are OK for switching the target to GPU
        }

        internal DeviceMemoryPool TransferBufferTo(ComputationEngine engine, HyComplexMatrix copy, int resIndex, bool allowSmartCopy = true)
        {
            UnifiedPtr srcAlcPtr = resource.GetRawPointer(resIndex);
            DeviceMemoryPool owner = srcAlcPtr.allocator.DeviceMemoryPool;
            IComputationDevice srcTargetDevice = srcAlcPtr.allocator.PrimaryDevice;

            MemoryPool srcTargetPool = owner.Pool;

            if (resIndex == 0)
            {
                DeviceMemoryPool preferredAccelerator = engine.AcceleratorDevPool;
                if (allowSmartCopy && preferredAccelerator != null
                    && CheckAutoGPUTransferConditions(engine, preferredAccelerator, resource.GetEntitySize((int)preferredAccelerator), dims))
                {
                    owner = preferredAccelerator;
                    if (!IsTransferNeeded(owner))
                        resIndex = (int)owner;
                    Debug.Assert(owner.NumDevices == 1);
                    ComputationEngine.Log(LogMsg.MemTransfer, "HyComplexMatrix.TransferBT {0}x{1}x{2} {3}-{4} {5} [smart]", dim1, dim2, dim3, resIndex, (int)owner, resource);
                    copy.AcquireDeviceResourcesForDevice(engine, owner.PrimaryDevice, (int)owner);
                    using (var context = engine.CreateCommand(owner.PrimaryDevice))
                    {
                        context.Add(Pin.Get(this, owner, false), MemoryPool.Device);
                        context.Add(Pin.Get(copy, owner, true), MemoryPool.Device);
                        context.CopyHostToDevice(srcAlcPtr, copy.resource.GetRawPointer((int)owner), resource.GetEntitySize((int)owner) * numel, context.GetExecutionStream(), copy);
                    }
                    copy.resource.data[(int)owner].isUp2date = true;
                    copy.resource.data[(int)owner].isDirty = true;
                    return owner;
                }
            }

            ComputationEngine.Log(LogMsg.MemTransfer, "HyMatrix.TransferBT {0}x{1}x{2} {3}-{4} {5}", dim1, dim2, dim3, resIndex, (int)owner, resource);
            using (var context = engine.CreateCommand(srcTargetDevice))
            {
                context.Add(Pin.Get(this, owner, false), srcTargetPool);
                context.Add(Pin.Get(copy, owner, true), srcTargetPool);
                context.CopyDeviceToDevice(srcAlcPtr, srcTargetDevice, copy.resource.GetRawPointer(resIndex), resource.GetEntitySize(resIndex) * numel, (IExecutionStream)null, (IPinnable)copy);
                copy.resource.data[(int)owner].isUp2date = resource.data[(int)owner].isUp2date;
                copy.resource.data[(int)owner].isDirty = true;
            }
            return owner;
        }

        /// <summary>
        /// used for the right operand of the assignment operator
        /// </summary>
        public override void CopyPreserved(ComplexMatrix _target)
        {
            HyComplexMatrix target = (HyComplexMatrix)_target;
            ComputationEngine engine = this.resource.engine;
            for (int index = 0; index < resource.NumDevices; index++)
                target.resource.data[index].isUp2date = false;
            for (int index = 0; index < resource.NumDevices; index++)
            {
                if (resource.IsAllocated(index))
                {
                    TransferBufferTo(engine, target, index, false);
                    target.resource.data[index].isUp2date = resource.data[index].isUp2date;
                    target.resource.data[index].isDirty = resource.data[index].isDirty;
                }
            }
        }

        public override void Dispose()
        {
            ext_ref_count = 0;
            ((IPinnableObject)this).Dispose(true);
        }


        public override bool IsDisposed
        {
            get { return isDisposed; }
        }

        // helper functions
        private static void GenericSetAt<T>(T[] elem, int index, T value)
        {
            elem[index] = value;
        }

        private static T GenericGetAt<T>(T[] elem, int index)
        {
            return elem[index];
        }

        public void SetAt(int n, Complex value)
        {
            base.BeginWrite();

            switch (this.elemTypeId)
            {
                case MatrixElemTypeId.SingleComplex: GenericSetAt(base.raw_ptr<FltComplex>(), n, (FltComplex)value); break;
                case MatrixElemTypeId.DoubleComplex: GenericSetAt(base.raw_ptr<Complex>(), n, value); break;
            }
        }

        public Complex GetAt(int n)
        {
            this.BeginRead();
            switch (this.elemTypeId)
            {
                case MatrixElemTypeId.SingleComplex: return (Complex)GenericGetAt(base.raw_ptr<FltComplex>(), n);
                case MatrixElemTypeId.DoubleComplex: return GenericGetAt(base.raw_ptr<Complex>(), n);
                default: throw new NotSupportedException();
            }
        }

        // slow but generic implementation
        public override Complex this[int n]
        {
            get { return this.GetAt(n); }
            set { this.SetAt(n, value); }
        }

        public override Complex this[int m, int n]
        {
            get { return this.GetAt(m * dim2 + n); }
            set { this.SetAt(m * dim2 + n, value); }
        }

        public override Complex this[int m, int n, int p]
        {
            get { return this.GetAt((m * dim2 + n) * dim3 + p); }
            set { this.SetAt((m * dim2 + n) * dim3 + p, value); }
        }

        #endregion

        #region HyMatrix specific functions

        #region IPinnable Interface

        #region Variables

        uint IPinnable.SchedulingMask { get; set; }

        #endregion

        #region Functions

        public void AcquireDeviceResources(DeviceMemoryPool target)
        {
            resource.Acquire(target, this);
        }

        public void AcquireDeviceResourcesForDevice(ComputationEngine engine, IComputationDevice device, int index)
        {
            FormattedLayout layout = device.DeviceContext.GetPrimitiveTypeLayout(this.elemTypeId);
            AllocationFlags flags = AllocationFlags.None;

            // obtain an allocation using the memory manager
            bool isManaged = device == engine.ManagedDevice;
            int profilerCommand = 0;
            IMemoryMgr memMgr = engine.MemoryMgrs[index];
            
            if (engine.profiler != null)
            {
                if (isManaged) engine.profiler.CpuProfilingStart(out profilerCommand);
                else engine.profiler.GpuProfilingStart(out profilerCommand);
            }

            // allocation barrier
            if (engine.RuntimeSettings.EnableConcurrentKernelExecution && 
                device.DeviceContext.MaxConcurrentStreams > 0 && 
                memMgr.CanAllocate(numel * layout.size, flags) == CanAllocateResults.Likely)
            {
                device.SynchronizeHost();
                device.DeviceContext.commandQueue.WaitAll();
            }

            resource.data[index].entitySize = layout.size;
            resource.data[index].ptr = memMgr.Allocate(elemTypeId, elemType, layout.size, 1, dims, flags, this);
            resource.data[index].isAllocated = true;
            if (isManaged) elem = (Array)((ManagedMemBlock)resource.data[index].ptr.chunk).obj;
            if (device.DeviceContext.ObjectStore != null && memMgr.Pool == MemoryPool.Device)
                device.DeviceContext.ObjectStore.Add(device.UnifiedPointerToRaw(resource.data[index].ptr), this);

            if (engine.profiler != null)
            {
                IntPtr ptr = UnifiedPtrTranslation.Current.Translate(resource.data[index].ptr);
                if (isManaged) 
                    engine.profiler.CpuProfilingEndMemoryOperation(profilerCommand, CPUCommandTypes.MemoryMgr, layout.size * numel, ptr, "mem_alloc");
                else
                {
                    IHyperionProfiler hyProfiler = engine.profiler as IHyperionProfiler;
                    if (hyProfiler != null)
                        hyProfiler.GpuProfilingEndMemoryOperation(profilerCommand, GPUCommandTypes.MemoryMgr, DeviceStreamId.MemoryMgtStream,
                            0, device.DeviceContext.deviceId - 1, layout.size * numel, ptr.ToInt64(), "mem_alloc", new[] { new DependencyInfo(oid, default(ReadWriteModes)) });
                    else
                        engine.profiler.GpuProfilingEndMemoryOperation(profilerCommand, GPUCommandTypes.MemoryMgr, DeviceStreamId.MemoryMgtStream,
                            layout.size * numel, ptr.ToInt64(), "mem_alloc", new[] { new DependencyInfo(oid, default(ReadWriteModes)) });
                }
            }
        }

        public void InitializeDeviceResourcesForDeviceFromPtr(ComputationEngine engine, IComputationDevice device, int index, UnifiedPtr ptr)
        {
            for (int i = 0; i < resource.data.Length; i++)
                resource.data[i].isUp2date = false;
            FormattedLayout layout = device.DeviceContext.GetPrimitiveTypeLayout(this.elemTypeId);

            resource.data[index].entitySize = layout.size;
            resource.data[index].ptr = ptr;
            resource.data[index].isAllocated = true;
            resource.data[index].isDirty = true;
            resource.data[index].isUp2date = true;

            if (device.DeviceContext.ObjectStore != null && ptr.allocator.Pool == MemoryPool.Device)
                device.DeviceContext.ObjectStore.Add(device.UnifiedPointerToRaw(ptr), this);
        }

        public void DisposeDeviceResources(DeviceMemoryPool target)
        {
            resource.Dispose(this, target);
            if (target.ContainsManagedDevice())
                this.elem = null;
        }

        public void TransferTo(DeviceMemoryPool target, IExecutionStream stream, bool nocopy)
        {
            if (this.isDisposed)
                return;
            if (_graph != null)
            {
                _graph.TransferTo(target, stream, nocopy);
                return;
            }

            ComputationEngine engine = resource.engine;

            var device = target.PrimaryDevice;
            var pool = target.Pool;

            var data = resource.data;

            DeviceMemoryPool dataOwner;
            resource.GetDataOwner(engine, out dataOwner);
            if (dataOwner == null)
                return;
            int dataOffset = (int)dataOwner;
            
            var deviceDef = data[dataOffset];
            var ownerDevice = dataOwner.PrimaryDevice;
            var ownerPool = dataOwner.Pool;

            // Check if target device is up2date
            if (ownerDevice == device && ownerPool == pool)
            {
                foreach (int index in target)
                    data[index].isUp2date = data[index].isAllocated;
                return;
            }

            resource.UpdateFlagsAfterTransfer(dataOwner, target, false);

            foreach (int index in target)
            {
                if (!data[index].isAllocated)
                {
                    AcquireDeviceResourcesForDevice(engine, device, index);
                    data[index].isUp2date = false;
                }

                if (!nocopy && ownerDevice != null && dataOffset != index && !data[index].isUp2date)
                {
                    ComputationEngine.Log(LogMsg.MemTransfer, "HyComplexMatrix.TransferTo {0}x{1}x{2} {3}-{4} {5} ({6})",
                        dim1, dim2, dim3, dataOffset, index, resource, ComputationEngine.logTarget);
                    engine.CopyMemory(this, ownerDevice, deviceDef.ptr, device, data[index].ptr, numel * deviceDef.entitySize, stream);
                }
                data[index].isUp2date = true;
            }
            if (dataOffset >= 0)
                data[dataOffset].isDirty = false;
        }

        public static HyComplexMatrix VertCat(params HyComplexMatrix[] x)
        {
            int d1 = 0;
            int d2 = x[0].dim2;
            Type tp = x[0].elemType;
            foreach (HyComplexMatrix y in x)
            {
                if (y.dim2 != d2)
                    throw new InvalidOperationException("(vertical concatenation) matrix dimensions are incompatible!");
                if (y.dim3 > 1)
                    throw new InvalidOperationException("vertical concatenation not supported for 3-D data!");
                if(y.elemType != tp)
                    throw new InvalidOperationException("(vertical concatenation) all matrices must have the same type!");
                d1 += y.dim1;
            }

            ComputationEngine engine = x[0].resource.engine;

            if (d1 * d2 <= 512)
                return engine.CreateMatrix(ComplexMatrix.VertCat(x));

            HyComplexMatrix R = new HyComplexMatrix(engine, null, new[] { d1, d2 });
            int rowpos = 0;
            foreach (HyComplexMatrix y in x)
            {
                if (y.dim1 == 1)
                {
                    engine.ArraySetSliceAt(R, new[] { new QValue((double)rowpos), QValue.SliceIndexAll }, y, BoundaryAccessMode.Unchecked);
                }
                else
                {
                    Matrix rowsel = engine.MatrixFactory.Linspace(AllocationFlags.None, engine.TypeEnvironment.NativeScalarType, rowpos, rowpos + y.dim1 - 1, y.dim1);
                    engine.ArraySetSliceAt(R, new QValue[] { rowsel, QValue.SliceIndexAll }, y, BoundaryAccessMode.Unchecked);
                }
                rowpos += y.dim1;
            }
            return R;
        }

        void IPinnable.SetPinnedState(DeviceMemoryPool target, bool pinned, ReadWriteModes readWriteMode, IExecutionStream stream)
        {
            if (_graph != null)
                _graph.SetPinnedState(target, pinned, readWriteMode, stream);
            else
                resource.SetPinnedState((int)target, pinned);
            if (pinned && IsTransferNeeded(target))
                TransferTo(target, stream, Pin.IsNoCopy(readWriteMode));
        }

        bool IPinnableObject.IsDirty(DeviceMemoryPool target)
        {
            if (_graph == null)
                return resource.data[(int)target].isDirty;
            return _graph.IsAnyDirty(target);
        }

        bool IPinnableObject.IsUptodate(DeviceMemoryPool target)
        {
            if (_graph == null)
                return resource.data[(int)target].isUp2date;
            return !_graph.IsAnyOutdated(target);
        }

        bool IPinnable.IsAllocated(DeviceMemoryPool target)
        {
            return resource.data[(int)target].isAllocated;
        }

        bool IPinnable.IsPinned(DeviceMemoryPool target)
        {
            if (_graph == null)
                return resource.IsPinned((int)target);
            return _graph.IsPinned(target);
        }

        bool IPinnable.IsPinned()
        {
            if (_graph == null)
                return resource.IsPinned();
            return _graph.IsPinned();
        }

        #endregion

        #endregion

        #region Matrix-Engine Specific Functions

        /// <summary>
        /// Determines if the object is located on this device or if a transfer is required.
        /// </summary>
        /// <param name="target"/>
        /// <returns/>
        public bool IsTransferNeeded(DeviceMemoryPool target)
        {
            return _graph != null ? _graph.IsTransferNeeded(target) : resource.IsTransferNeeded(target);
        }

        /// <summary>
        /// Determines if any of the memory resources is currently pinned.
        /// </summary>
        public bool IsPinned(DeviceMemoryPool target)
        {
            if (_graph != null)
                return _graph.IsPinned(target);

            int index = target.id_first;
            return resource.IsPinned(index);
        }

        public UnifiedPtr GetUnifiedPointer(DeviceMemoryPool target)
        {
            Debug.Assert(this.IsPinned(target));
            return resource.GetRawPointer(target.id_first);
        }

        public void MarkDirty(DeviceMemoryPool target)
        {
            if (_graph != null)
                _graph.MarkDirty(target);
            foreach (int index in target)
            {
                if (resource.data[index].isAllocated)
                {
                    resource.data[index].isDirty = true;
                }
            }
        }

        public override string DebugInfoToString(bool decRef)
        {
            return String.Format("ref count: {0}, ext ref count: {1}, mem: {2}", ref_count, decRef ? ext_ref_count - 1 : ext_ref_count,
                _graph != null ? _graph.ToString() : resource.ToString());
        }

        public override Complex Sum()
        {
            if (numel <= 512)
                return base.Sum();
            ComputationEngine engine = resource.engine;
            engine.EvaluationStack.PushRef(this);
            engine.FunctionCall("sum", 1);
            return (Complex)engine.EvaluationStack.Pop();
        }

        public override Complex Prod()
        {
            if (numel <= 512)
                return base.Prod();
            ComputationEngine engine = resource.engine;
            engine.EvaluationStack.PushRef(this);
            engine.FunctionCall("prod", 1);
            return (Complex)engine.EvaluationStack.Pop();
        }

        public override ComplexMatrix Cumprod(int dim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Cumprod(dim));
        }

        public override ComplexMatrix Cumsum(int dim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Cumsum(dim));
        }

        public override ComplexMatrix Replicate(int[] cnt)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Replicate(cnt));
        }

        public override ComplexMatrix ShuffleDims(params int[] newDim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.ShuffleDims(newDim));
        }

        public override ComplexMatrix Transpose(bool hermitian)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Transpose(hermitian));
        }

        public override Matrix RealPart()
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.RealPart());
        }

        public override Matrix ImagPart()
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.ImagPart());
        }

        #endregion

        #endregion

        #region IPinnableObject Interface

        #region Variables

        public int ExternalRefCount
        {
            get { return ext_ref_count; }
        }

        Pin IPinnable.Pin { get; set; }

        public IObjectGraph Graph
        {
            get { return _graph; }
            set { _graph = (HyGraph)value; }
        }

        public MemoryResource MemResource
        {
            get { return resource; }
        }

        #endregion

        #region Functions

        int IPinnable.GetOid()
        {
            return oid;
        }

        bool IPinnableObject.InternalReleaseRef()
        {
            return --ref_count == 0;
        }

        void IPinnableObject.InternalAddref()
        {
            ++ref_count;
        }

        void IPinnableObject.InternalReleaseRefs(Queue<IPinnableObject> releaseList)
        {
        }

        IEnumerable<IPinnableObject> IPinnableObject.EnumLinkedObjects()
        {
            return Enumerable.Empty<IPinnableObject>();
        }

        void IPinnableObject.Dispose(bool isExternal)
        {
            if (isDisposed) return;
            ComputationEngine.Log(LogMsg.Object, "oid {0}: dispose complex matrix {1}({2},{3},{4})", oid, GetTypeInfo(), dim1, dim2, dim3);
            isDisposed = true;
            DisposeDeviceResources(DeviceMemoryPool.All);
            if (_graph != null)
                _graph.RemoveMember(this);
        }

        #endregion

        #region Marshaling Interface

        void IPinnable.QueryMarshalSize(int dstResId, out Int64 numBytes)
        {
            numBytes = resource.data[0].entitySize * numel;
        }

        unsafe void IPinnable.MarshalToBuffer(int dstResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream)
        {
            buffer.BlockCopyFromArray(elem, 0, offset, numel);
        }

        void IPinnable.UnmarshalFromBuffer(int srcResId, MemorySpan<byte> buffer, Int64 offset, IExecutionStream stream,
            HashSet<IPinnableObject> createList, List<IPinnableObject> releaseList)
        {
            buffer.BlockCopyToArray(elem, 0, offset, numel);
        }

        #endregion

        #endregion
    }
}
