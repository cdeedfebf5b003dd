/*
 * Keeps one matrix's elements in several memory slots at once: the managed host array and device
 * or texture memory. A MemoryResource records, for each slot, whether it is allocated, up to date
 * and dirty. BeginRead and BeginWrite bring the host slot current through TransferTo, which finds
 * the slot that owns the newest data and copies it out, either as raw bytes or, for object
 * elements, by marshalling through a byte buffer. Copy, Reshape and CopyPreserved go through
 * TransferBufferTo, which may put the copy straight onto an accelerator. Elements that are
 * pinnable or reference counted (nested matrices, structs, closures, QValues) are linked or
 * addref'd when stored and released when replaced. Once such a matrix is pinned, most state
 * queries and transfers go to a shared HyGraph held in _graph.
 */
#define HYPERION_LOG

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataLayouts;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Profiler;
using Quasar.TypeSystem;
using Quasar.Utils;


namespace Quasar.HyperionEngine.DataStructures
{
    /// <summary>
    /// Implements a data container, similar to Matlab matrices (fortran rotated),
    /// which stores data of a specified type C#, but also supports primitive 
    /// types as well as nested matrices, lists, etc.. It also supports 
    /// data transfer to and from a gpu as well as matrix transformations and 
    /// access to their underlying data chunks
    /// </summary>
    public sealed class HyMatrix : Matrix, IPinnableObject, IPinnable, IRefCountable
    {
        /// <summary>
        /// Per-slot storage state; data has one entry per engine memory manager, and the slot index
        /// is the DeviceMemoryPool cast to int. Slot 0 is the managed host slot: the constructor
        /// wraps the host array there, and TransferBufferTo treats resIndex 0 as host data.
        /// </summary>
        [NonSerialized]
        private readonly MemoryResource resource;

        /// <summary>
        /// Set by IPinnableObject.Dispose before slots are freed; from then on TransferTo returns
        /// at once, and any later Dispose call does nothing.
        /// </summary>
        [NonSerialized]
        private bool isDisposed;
        
        //members required for referential counting of pinnable objects
        [NonSerialized]
        private HyGraph _graph;

        /// <summary>
        /// External reference count. It starts at 1, moves together with ref_count in Addref and
        /// Release, and is left alone by InternalAddref and InternalReleaseRef, so the gap between
        /// the two counts is the number of internal links from containers. Dispose forces it to 0.
        /// </summary>
        [NonSerialized]
        private int ext_ref_count;

        //an unique Object ID
        [NonSerialized]
        private readonly int oid;

        /// <summary>
        /// Passed to the allocator as the channel count only when the target memory manager's pool
        /// is TextureMem; every other pool is allocated with one channel.
        /// </summary>
        [NonSerialized]
        internal int numTextureChannels = 1;

        /// <summary>
        /// Creates a matrix and wraps the given managed array (if re != null)
        /// </summary>
        /// <param name="engine">the computation engine</param>
        /// <param name="elemType">C# type of the elements</param>
        /// <param name="re">managed array holding the elements, or null</param>
        /// <param name="elemMaxDims">maximal number of dimensions of nested matrices</param>
        /// <param name="dims">dimensions of the matrix</param>        
        public HyMatrix(ComputationEngine engine, Type elemType, Array re, ElemMaxDims elemMaxDims, params int[] dims) :
            base(elemType, re, elemMaxDims, dims)
        {
            // Created with no slot allocated; slots are then filled either here from re or later
            // on demand by AcquireDeviceResourcesForDevice.
            this.resource = new MemoryResource(engine);
            // With a managed array, slot 0 wraps it and is flagged allocated, up to date and
            // dirty, which makes the host the data owner that TransferTo copies from. With re ==
            // null nothing holds data until BeginRead or BeginWrite allocates the host array.
            if (re != null)
            {
                // The entity size for slot 0 comes from the managed device's layout for this
                // element type, so later byte counts (numel * entitySize) match the wrapped array.
                FormattedLayout layout = engine.ManagedDevice.DeviceContext.GetPrimitiveTypeLayout(elemTypeId);
                resource.data[0].entitySize = layout.size;
                resource.data[0].ptr = engine.ManagedMemoryMgr.Wrap(re, this);
                resource.data[0].isAllocated = true;
                resource.data[0].isUp2date = true;
                resource.data[0].isDirty = true;
            }
            // The creator holds the first external reference; the matching Release or Dispose ends
            // it.
            ext_ref_count = 1;
            // The engine-issued oid tags every log line, is returned by IPinnable.GetOid and is
            // used as the dependency id in profiler records.
            oid = engine.CreateOid();
            // Wrapping the message in Lazy means the type info and dimensions are formatted only
            // if the log actually reads the value.
            ComputationEngine.Log(LogMsg.Object, new Lazy<string>(() =>
                        String.Format("oid {0}: create matrix {1}({2},{3},{4})",
                            oid, GetTypeInfo().ToString(), dim1, dim2, dim3)));
        }
                
        /// <summary>
        /// Increases the number of strong references.
        /// </summary>
        public override void Addref()
        {
            // Both counts rise, because this is an external reference. When the matrix belongs to
            // a graph, the graph is addref'd as well so it stays alive as long as any member is
            // referenced.
            ref_count++;
            ext_ref_count++;
            ComputationEngine.Log(LogMsg.Object, "oid {0}: increased reference count to (int: {1}, ext: {2})",
                oid, ref_count, ext_ref_count);
            if (_graph != null)
            {
                _graph.Addref();
            }
        }

        /// <summary>
        /// Decreases the number of strong references and disposes
        /// the object when the last reference is removed.
        /// </summary>
        public override void Release()
        {
            // The values logged are the counts after the decrements that follow, computed ahead of
            // time.
            ComputationEngine.Log(LogMsg.Object, "oid {0}: decreased reference count to (int: {1}, ext: {2})",
                oid, ref_count - 1, ext_ref_count - 1);
            ext_ref_count--;
            // Reaching zero disposes the matrix through the public Dispose, which also releases
            // contained elements. The graph is still released afterwards, mirroring the graph
            // Addref done in Addref.
            if (--ref_count == 0)
            {
                Dispose();
            }
            if (_graph != null)
            {
                _graph.Release();
            }
        }

        /// <summary>
        /// Makes the managed host copy readable. It transfers data there when another slot is
        /// newer, and allocates the host array if it is still missing (no slot held data).
        /// </summary>
        public override void BeginRead()
        {
            // Read access is announced to the current engine before any data is moved.
            ComputationEngine.Current.PinnableAccess(this, ReadWriteModes.ReadOnly);            
            DeviceMemoryPool target = DeviceMemoryPool.Managed;
            // If another slot holds newer data than the host, it is copied into the managed slot.
            // If no slot holds data at all, TransferTo returns without allocating, which is why
            // the elem == null check follows.
            if (IsTransferNeeded(target))
            {
                TransferTo(target, null, false);
            }
            if (elem == null)
            {
                AcquireDeviceResources(target);
            }
        }

        /// <summary>
        /// Default mode reads and writes, so the host copy must be brought current first; the other
        /// modes declare write-only access. NoCopy also skips the transfer, so an existing host
        /// array keeps stale contents that the caller is expected to overwrite.
        /// </summary>
        public override void BeginWrite(BeginWriteModes beginWriteMode)
        {
            ComputationEngine.Current.PinnableAccess(this, 
                beginWriteMode == BeginWriteModes.Default ? ReadWriteModes.ReadWrite : ReadWriteModes.WriteOnly);
            DeviceMemoryPool target = DeviceMemoryPool.Managed;
            if (beginWriteMode != BeginWriteModes.NoCopy && IsTransferNeeded(target))
            {
                TransferTo(target, null, false);
            }
            if (elem == null)
            {
                ((IPinnable) this).AcquireDeviceResources(target);
            }
            // Marking the managed slot dirty makes the host the newest copy, so the next transfer
            // to a device copies from here. For example, BeginWrite(NoCopy) on data that lives
            // only on a GPU allocates an empty host array and flags it dirty.
            MarkDirty(target);
                        
        }

        /// <summary>
        /// A copy is a reshape to the same dimensions, so it shares Reshape's scheduling and slot
        /// selection.
        /// </summary>
        public override Matrix Copy()
        {
            return Reshape(dims);
        }

        /// <summary>
        /// Only the shape may change: reshaping 2x3 to 3x2 passes (6 == 6), while 4x2 throws. The
        /// new matrix starts with no slots, and ReshapeHelper fills them.
        /// </summary>
        public override Matrix Reshape(params int[] new_dims)
        {
            if (Utils.Product(new_dims) != numel)
            {
                throw new InvalidOperationException("'reshape': the number of elements may not change!");   
            }
            ComputationEngine engine = resource.engine;
            HyMatrix copy = new HyMatrix(engine, elemType, null, elemMaxDims, new_dims);
            // Without a global scheduling queue the copy runs now. Otherwise it is queued as a
            // ReorderableCommand that declares this read-only and the copy write-only, so the
            // scheduler can order it against other work. The copy object is returned at once in
            // both cases.
            if (engine.GlobalSchedulingQueue == null)
            {
                ReshapeHelper(copy);
            }
            else
            {
                engine.GlobalSchedulingQueue.Add(new ReorderableCommand(engine, 
                    new QValue[] {this, copy},
                    new[]
                    {
                        ReadWriteModes.ReadOnly,    //this
                        ReadWriteModes.WriteOnly    //copy
                    },
                    () =>
                    {
                        ReshapeHelper(copy);
                        return QValue.Empty;
                    }
                    ));
            }
            return copy;
        }

        /// <summary>
        /// Decides which slots of this matrix are copied into copy, preferring fresh data and
        /// avoiding needless host traffic.
        /// </summary>
        private void ReshapeHelper(HyMatrix copy)
        {
            ComputationEngine engine = resource.engine;
            bool is_up2date = false;
            // If any slot is dirty, only allocated dirty slots are copied; if none is dirty, every
            // allocated slot is copied. Example: host dirty and GPU clean copies slot 0 only; both
            // allocated and both clean copies both.
            bool any_dirty = resource.IsAnyDirty();
            for (int i = 0; i < resource.NumDevices; i++)
            {
                if (resource.IsAllocated(i) && (resource.IsDirty(i) || !any_dirty))
                {
                    // Texture memory whose layout differs between the two shapes cannot be copied
                    // buffer to buffer. The data first goes to the plain device pool of the same
                    // memory manager's primary device and is copied from there.
                    if (resource.data[i].ptr.allocator.Pool != MemoryPool.TextureMem ||
                        Matrix.HasCompatibleDimensions(this, copy))
                    {
                        // Smart copy is off so each slot is copied into the same slot of copy, and
                        // resetBits is false so up-to-date flags set for earlier slots in this
                        // loop survive.
                        TransferBufferTo(engine, copy, i, false, false);
                    }
                    else
                    {
                        DeviceMemoryPool intermMemPool = engine.GetDeviceMemoryPool(
                                    engine.MemoryMgrs[i].PrimaryDevice, MemoryPool.Device);
                        TransferTo(intermMemPool, null, false);
                        TransferBufferTo(engine, copy, (int) intermMemPool, false, false);
                    }
                    is_up2date = true;
                }
            }
            // Once any slot has been copied, the fallback below is skipped.
            if (is_up2date)
            {
                return;
            }
            // Fallback when the loop copied nothing. For elements without reference counting,
            // device slots from index 2 upward are tried first, then slot 1, then the host, each
            // with smart copy on. Reference-counted elements go only through the host slot.
            if (!IsElemRefCountable)
            {
                for (int i = 2; i < resource.NumDevices; i++)
                {
                    if (resource.IsAllocated(i))
                    {
                        TransferBufferTo(engine, copy, i, true, true);
                        return;
                    }
                }
                if (resource.NumDevices > 1 && resource.IsAllocated(1))
                {
                    TransferBufferTo(engine, copy, 1, true, true);
                    return;
                }
            }
            // If even the host slot is unallocated, copy is left with no data.
            if (resource.IsAllocated(0))
            {
                TransferBufferTo(engine, copy, 0, true, true);
            }

        }
                
        /// <summary>
        /// Copies into an existing matrix, keeping the source's per-slot flags. _target must be a
        /// HyMatrix, since the cast throws otherwise, and it needs at least as many slots as this
        /// one.
        /// </summary>
        public override void CopyPreserved(Matrix _target)
        {
            HyMatrix target = (HyMatrix)_target;
            ComputationEngine engine = resource.engine;
            // Every target slot is first marked outdated, so slots not copied below, including
            // texture slots, never look current.
            for (int i = 0; i < resource.NumDevices; i++)
            {
                target.resource.data[i].isUp2date = false;
            }
            for (int i = 0; i < resource.NumDevices; i++)
            {
                // Each allocated non-texture slot is copied into the same slot of the target,
                // without moving to an accelerator. The source's up-to-date and dirty flags are
                // then copied over, because TransferBufferTo sets its own flags.
                if (resource.IsAllocated(i) && resource.data[i].ptr.allocator.Pool != MemoryPool.TextureMem)
                {
                    TransferBufferTo(engine, target, i, false, true);
                    target.resource.data[i].isUp2date = resource.data[i].isUp2date;
                    target.resource.data[i].isDirty = resource.data[i].isDirty;
                }
            }
        }

        /// <summary>
        /// Decides whether an array is worth placing on an accelerator. Fewer than 2048 elements
        /// returns false. At 8 MiB or more under MaximizePerformance scheduling, the target's
        /// memory manager must not report that the allocation fails; anything else returns true.
        /// </summary>
        private static bool CheckAutoGPUTransferConditions(ComputationEngine engine, DeviceMemoryPool target, 
            int elemSize, params int[] dims)
        {
            const long MIN_ENTITIES_FOR_GPU = 2048;
            const long MIN_BYTES_FOR_OUTOFORDER_EXECUTION = 8 * 1024 * 1024;

            // The 64-bit product keeps numel * elemSize from overflowing. Example: 4096 floats (16
            // KiB) return true without a memory check, while 3,000,000 floats (12,000,000 bytes,
            // at least 8 MiB) consult CanAllocate when MaximizePerformance is set.
            long numel = CoreUtils.Prod64(dims);
            if (numel < MIN_ENTITIES_FOR_GPU)
            {
                return false;
            }
            if (numel * elemSize >= MIN_BYTES_FOR_OUTOFORDER_EXECUTION && 
                engine.RuntimeSettings.GPUSchedulingMode == GPUSchedulingMode.MaximizePerformance)
            {
                return target.GetMemoryMgr(engine).CanAllocate(numel * elemSize, AllocationFlags.None) != 
                            CanAllocateResults.Fail;
            }
            return true;

        }

        /// <summary>
        /// Copies slot resIndex of this matrix into copy and returns the memory pool where copy's
        /// data now lives; that pool can differ from the source slot when smart copy moves it to an
        /// accelerator.
        /// </summary>
        internal DeviceMemoryPool TransferBufferTo(ComputationEngine engine, HyMatrix copy, int resIndex, bool allowSmartCopy = true, bool resetBits = true)
        {
            UnifiedPtr srcPtr = resource.GetRawPointer(resIndex);
            DeviceMemoryPool srcMemPool = srcPtr.allocator.DeviceMemoryPool;
            IComputationDevice srcDevice = srcPtr.allocator.PrimaryDevice;
            MemoryPool srcPool = srcPtr.allocator.Pool;
            // Every slot of copy starts clean, and with resetBits also outdated, so only the slot
            // written below can become current.
            for (int i = 0; i < copy.resource.data.Length; i++)
            {
                copy.resource.data[i].isDirty = false;
                if (resetBits) 
                { 
                    copy.resource.data[i].isUp2date = false; 
                }
            }
            
            // Host source. With smart copy allowed, an accelerator present, elements that are not
            // reference counted and a large enough array, the host data is uploaded straight into
            // copy's accelerator slot instead of being duplicated on the host.
            if (resIndex == 0)
            {
                DeviceMemoryPool accelMemPool = engine.AcceleratorDevPool;
                if (allowSmartCopy && accelMemPool != null && !IsElemRefCountable &&
                    CheckAutoGPUTransferConditions(engine, accelMemPool, resource.GetEntitySize((int)accelMemPool), dims))
                {
                    srcMemPool = accelMemPool;
                    copy.AcquireDeviceResourcesForDevice(engine, srcMemPool.PrimaryDevice, (int)srcMemPool);

                    // The command pins both matrices on the accelerator pool and queues a
                    // host-to-device copy of entitySize * numel bytes on its execution stream.
                    using (Command cmd = engine.CreateCommand(srcMemPool.PrimaryDevice))
                    {
                        cmd.Add(Pin.Get(this, srcMemPool, false), MemoryPool.Device);
                        cmd.Add(Pin.Get(copy, srcMemPool, true), MemoryPool.Device);
                        cmd.CopyHostToDevice(srcPtr, copy.resource.GetRawPointer((int)srcMemPool),
                            resource.GetEntitySize((int)srcMemPool) * numel, cmd.GetExecutionStream(), copy);
                    }
                    // The new accelerator copy is up to date and counts as clean, since it
                    // matches the host data exactly.
                    copy.resource.data[(int)srcMemPool].isUp2date = true;
                    copy.resource.data[(int)srcMemPool].isDirty = false;
                    return srcMemPool;
                }
                // Otherwise copy gets its own host array, and its slot 0 takes the source slot 0's
                // flags.
                copy.AcquireDeviceResourcesForDevice(engine, engine.ManagedDevice, resIndex);
                copy.resource.data[0].isUp2date = resource.data[0].isUp2date;
                copy.resource.data[0].isDirty = resource.data[0].isDirty;
                // Object kinds are copied element by element through the setters, so each element
                // is linked or addref'd for its new owner; primitive and other element types are
                // copied in bulk with Array.Copy over numel elements.
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.TypedObjectPtr:
                        QTypedObject[] srcMatrix = raw_ptr<QTypedObject>();
                        QTypedObject[] dstMatrix = copy.raw_ptr<QTypedObject>();
                        for (int i = 0; i < numel; i++)
                        {
                            // The casts require the stored elements to be the concrete Hy types;
                            // any other object in the array throws InvalidCastException.
                            copy.GenericSetAtP(dstMatrix, i, (HyStruct)srcMatrix[i]);
                        }
                        break;
                    case MatrixElemTypeId.Matrix:
                        Matrix[] srcMat = raw_ptr<Matrix>();
                        Matrix[] dstMat = copy.raw_ptr<Matrix>();
                        for (int i = 0; i < numel; i++)
                        {
                            copy.GenericSetAtP(dstMat, i, (HyMatrix)srcMat[i]);
                        }
                        break;
                    case MatrixElemTypeId.ComplexMatrix:
                        ComplexMatrix[] srcCMat = raw_ptr<ComplexMatrix>();
                        ComplexMatrix[] dstCMat = copy.raw_ptr<ComplexMatrix>();
                        for (int i = 0; i < numel; i++)
                        {
                            copy.GenericSetAtP(dstCMat, i, (HyComplexMatrix)srcCMat[i]);
                        }
                        break;
                    case MatrixElemTypeId.UntypedObject:
                        QObject[] srcRef = raw_ptr<QObject>();
                        QObject[] dstRef = copy.raw_ptr<QObject>();
                        for (int i = 0; i < numel; i++)
                        {
                            copy.GenericSetAtR(dstRef, i, srcRef[i]);
                        }
                        break;
                    case MatrixElemTypeId.FunctionPointer:
                        QLambdaExpression[] srcLambda = raw_ptr<QLambdaExpression>();
                        QLambdaExpression[] dstLambda = copy.raw_ptr<QLambdaExpression>();
                        for (int i = 0; i < numel; i++)
                        {
                            copy.GenericSetAt(dstLambda, i, srcLambda[i]);
                        }
                        break;
                    case MatrixElemTypeId.QValue:
                        QValue[] srcValue = raw_ptr<QValue>();
                        QValue[] dstValue = copy.raw_ptr<QValue>();
                        for (int i = 0; i < numel; i++)
                        {
                            copy.GenericSetAt(dstValue, i, srcValue[i]);
                        }
                        break;
                    default:
                        Array.Copy(elem, copy.elem, numel);
                        break;
                }
            }
            else
            {
                // Reference-counted elements cannot be copied as raw device bytes, so the copy
                // restarts from the host slot with default arguments (smart copy on, bits reset).
                if (IsElemRefCountable)
                {
                    resIndex = 0;
                    return TransferBufferTo(engine, copy, resIndex);
                }
                else if (allowSmartCopy)
                {
                    // Smart device copy: the copy is placed on the accelerator pool when it
                    // differs from the source pool, the source is not texture memory and the size
                    // test passes. If this matrix's accelerator slot is already current, it
                    // becomes the source index for logging.
                    DeviceMemoryPool accelMemPool = engine.AcceleratorDevPool;
                    if (accelMemPool != null && accelMemPool != srcMemPool && 
                        CheckAutoGPUTransferConditions(engine, accelMemPool, resource.GetEntitySize((int)accelMemPool), dims)
                        && srcMemPool.Pool!=MemoryPool.TextureMem)
                    {
                        srcMemPool = accelMemPool;
                        if (!IsTransferNeeded(srcMemPool))
                        {
                            resIndex = (int)srcMemPool;
                        }
                        ComputationEngine.Log(LogMsg.MemTransfer, "HyMatrix.TransferBT {0}x{1}x{2} {3}-{4} {5} [smart]",
                                                dim1, dim2, dim3, resIndex, (int) srcMemPool, resource);
                        copy.AcquireDeviceResourcesForDevice(engine, srcMemPool.PrimaryDevice, (int)srcMemPool);

                        // TransferTo first makes this matrix's accelerator slot current on the
                        // command's stream. Then a device-to-device copy runs from the pointer
                        // captured on entry into copy's accelerator slot. That slot's up-to-date
                        // flag follows this matrix's accelerator slot, and it is flagged dirty.
                        using (Command cmd = engine.CreateCommand(srcMemPool.PrimaryDevice))
                        {
                            TransferTo(srcMemPool, cmd.GetExecutionStream(), false);
                            cmd.Add(Pin.Get(this, srcMemPool, false), srcPool);
                            cmd.Add(Pin.Get(copy, srcMemPool, true), srcPool);
                            cmd.CopyDeviceToDevice(srcDevice, srcPtr, copy.resource.GetRawPointer((int)srcMemPool),
                                resource.GetEntitySize((int)srcMemPool) * numel, cmd.GetExecutionStream(), copy);
                        }
                        copy.resource.data[(int)srcMemPool].isUp2date = resource.data[(int)srcMemPool].isUp2date;
                        copy.resource.data[(int)srcMemPool].isDirty = true;
                        return srcMemPool;
                    }
                }
                // Plain path: a same-slot copy on the source device, with this pinned read-only
                // and copy write-only.
                ComputationEngine.Log(LogMsg.MemTransfer, "HyMatrix.TransferBT {0}x{1}x{2} {3}-{4} {5}",
                                            dim1, dim2, dim3, resIndex, (int)srcMemPool, resource);
                using (Command cmd = engine.CreateCommand(srcDevice))
                {
                    cmd.Add(Pin.Get(this, srcMemPool, ReadWriteModes.ReadOnly), srcPool);
                    cmd.Add(Pin.Get(copy, srcMemPool, ReadWriteModes.WriteOnly), srcPool);
                    cmd.CopyDeviceToDevice(srcPtr, srcDevice, copy.resource.GetRawPointer(resIndex),
                        resource.GetEntitySize(resIndex) * numel, cmd.GetExecutionStream(), copy);
                }
                // The target slot counts as current if the source slot was either up to date or
                // dirty (holding the newest data), and it is left clean.
                copy.resource.data[(int)srcMemPool].isUp2date = 
                    resource.data[resIndex].isUp2date || resource.data[resIndex].isDirty;
                copy.resource.data[(int)srcMemPool].isDirty = false;
            }

            return srcMemPool;
        }
        
        /// <summary>
        /// Deallocates data on the CPU and GPU, if necessary
        /// </summary>
        public override void Dispose()
        {
            // The public Dispose is an external disposal: the external count drops to 0 and
            // contained elements are released as well.
            ext_ref_count = 0;
            ((IPinnableObject)this).Dispose(true);
        }

        public override bool IsDisposed
        {
            get { return isDisposed; }
        }

        [Obsolete("Function is obsolete, because the element size is device-dependent!")]
        public override int ElemSize
        {
            get
            {
                // Returns the base size unchanged; per-device sizes come from each slot's
                // entitySize or GetElemLayout.
                return base.ElemSize;
            }
        }

        /// <summary>
        /// Plain store, used for numeric element types and for types that need no ownership
        /// tracking (type infos, strings, lambdas via the overload below).
        /// </summary>
        private static void GenericSetAt<T>(T[] elem, int index, T value)
        {
            elem[index] = value;
        }

        /// <summary>
        /// Replaces a pinnable element while keeping reference counts balanced. Storing the element
        /// that is already there returns early, so it is never released and then relinked.
        /// </summary>
        private void GenericSetAtP<R, T>(R[] elem, int index, T value)
            where T : class, IPinnableObject
        {
            R cur = elem[index];
            if (ReferenceEquals(cur, value))
            {
                return;
            }
            IPinnableObject curPObj = cur as IPinnableObject;
            // The old element loses this container's reference. Inside a graph the graph unlinks
            // it; otherwise its internal count drops, and at zero it is disposed as a non-external
            // disposal, which leaves its children to the caller.
            if (curPObj != null)
            {
                if (this._graph != null)
                {
                    this._graph.UnlinkTo(this, curPObj, null);
                }
                else if (curPObj.InternalReleaseRef())
                {
                    curPObj.Dispose(false);
                }
            }
            // The new element is registered through LinkTo before it is stored. The cast through
            // object converts the concrete type (such as HyMatrix) to the array element type (such
            // as Matrix).
            if (value != null)
            {
                this.LinkTo(value);
            }
            elem[index] = (R)(object)value;
        }

        /// <summary>
        /// For reference-counted objects without pinning, the public Release and Addref are used:
        /// the old element is released before the store and the new one addref'd after it.
        /// </summary>
        private void GenericSetAtR<T>(T[] elem, int index, T value)
            where T : class, IRefCountable
        {
            IRefCountable curRObj = (IRefCountable) elem[index];
            if (ReferenceEquals(curRObj, value))
            {
                return;
            }
            if (curRObj != null)
            {
                curRObj.Release();
            }
            elem[index] = value;
            if (value != null)
            {
                value.Addref();
            }
        }

        /// <summary>
        /// Lambdas are tracked twice: their closure through linking or internal counts, and the
        /// expression itself through Release and Addref.
        /// </summary>
        private void GenericSetAt(QLambdaExpression[] elem, int index, QLambdaExpression value)
        {
            QLambdaExpression cur = elem[index];
            if (ReferenceEquals(cur, value))
            {
                return;
            }
            if (cur != null)
            {
                if (_graph != null)
                {
                    _graph.UnlinkTo(this, (IPinnableObject)cur.closure, null);
                }
                else if (((IPinnableObject)cur.closure).InternalReleaseRef())
                {
                    ((IPinnableObject)cur.closure).Dispose(false);
                }
                cur.Release();
            }
            // The new expression is linked through its closure and addref'd only when it has a
            // closure.
            if (value != null && value.closure != null)
            {
                this.LinkTo((IPinnableObject)value.closure);
                value.Addref();
            }
            elem[index] = value;
        }

        /// <summary>
        /// Replaces a QValue element, handling pinnable payloads by linking and other payloads
        /// through CoreLibrary's reference counting.
        /// </summary>
        private void GenericSetAt(QValue[] elem, int index, QValue value)
        {
            QValue cur = elem[index];
            if (cur.type == value.type && ReferenceEquals(cur.value, value.value))
            {
                //because values are immutable, the same value must point to the same object
                return;
            }
            // For a pinnable old payload, the graph unlink (when in a graph) and the internal
            // release both run here, and the payload is disposed once its count reaches zero.
            // Other payloads go through CoreLibrary.Release.
            IPinnableObject curPObj = cur.value as IPinnableObject;
            if (curPObj != null)
            {
                if (_graph != null)
                {
                    _graph.UnlinkTo(this, curPObj, null);
                }
                if (curPObj.InternalReleaseRef())
                {
                    curPObj.Dispose(false);
                }
            }
            else
            {
                CoreLibrary.Release(cur);
            }
            // A pinnable new payload is linked to this container; any other payload is addref'd by
            // CoreLibrary.
            if (value != (string)null)
            {
                IPinnableObject valuePObj = value.value as IPinnableObject;
                if (valuePObj != null)
                {
                    this.LinkTo(valuePObj);
                }
                else
                {
                    CoreLibrary.Addref(value);
                }
            }
            elem[index] = value;
        }

        /// <summary>
        /// Plain read for numeric, type info, lambda and string elements; no reference is added.
        /// </summary>
        private static T GenericGetAt<T>(T[] elem, int index)
        {
            return elem[index];
        }

        /// <summary>
        /// The caller receives an added reference and must release it.
        /// </summary>
        private static T GenericGetAtR<T>(T[] elem, int index)
            where T : IRefCountable
        {
            T value = elem[index];
            value.Addref();
            return value;
        }

        /// <summary>
        /// The payload is addref'd by CoreLibrary, so the returned QValue carries a reference the
        /// caller owns.
        /// </summary>
        private static QValue GenericGetAt(QValue[] elem, int index)
        {
            QValue cur = elem[index];
            CoreLibrary.Addref(cur);
            return cur;
        }

        /// <summary>
        /// Pinnable elements come back with a public Addref, which raises both counts and any graph
        /// count. MarshalToBuffer therefore calls Release after each GetAt.
        /// </summary>
        private static R GenericGetAtP<R>(R[] elem, int index)
        {
            R cur = elem[index];
            IPinnableObject curPObj = cur as IPinnableObject;
            if (curPObj != null)
            {
                curPObj.Addref();
            }
            return cur;
        }

        /// <summary>
        /// Write access is opened before storing. InternalSetAt alone, as used while unmarshalling,
        /// skips this step.
        /// </summary>
        public override void SetAt(int n, QValue value)
        {
            BeginWrite();
            InternalSetAt(n, value);
        }

        private void InternalSetAt(int n, QValue value)
        {            
            // Numeric kinds convert the QValue with explicit casts; object kinds cast its payload
            // to the concrete Hy type. Ids not listed, including TypedObject, fall through to the
            // base Matrix setter.
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Single:
                    GenericSetAt(raw_ptr<float>(), n, (float) value);
                    break;
                case MatrixElemTypeId.Double:
                    GenericSetAt(raw_ptr<double>(), n, (double) value);
                    break;
                case MatrixElemTypeId.Half:
                    GenericSetAt(raw_ptr<HalfFloat>(), n, (HalfFloat) value);
                    break;
                case MatrixElemTypeId.Int8:
                    GenericSetAt(raw_ptr<sbyte>(), n, (sbyte) value);
                    break;
                case MatrixElemTypeId.Int16:
                    GenericSetAt(raw_ptr<short>(), n, (short) value);
                    break;
                case MatrixElemTypeId.Int32:
                    GenericSetAt(raw_ptr<int>(), n, (int) value);
                    break;
                case MatrixElemTypeId.Int64:
                    GenericSetAt(raw_ptr<long>(), n, (long) value);
                    break;
                case MatrixElemTypeId.UInt8:
                    GenericSetAt(raw_ptr<byte>(), n, (byte) value);
                    break;
                case MatrixElemTypeId.UInt16:
                    GenericSetAt(raw_ptr<ushort>(), n, (ushort) value);
                    break;
                case MatrixElemTypeId.UInt32:
                    GenericSetAt(raw_ptr<uint>(), n, (uint) value);
                    break;
                case MatrixElemTypeId.UInt64:
                    GenericSetAt(raw_ptr<ulong>(), n, (ulong) value);
                    break;
                case MatrixElemTypeId.TypedObjectPtr:
                    GenericSetAtP(raw_ptr<QTypedObject>(), n, (HyStruct) value.value);
                    break;
                case MatrixElemTypeId.Matrix:
                    GenericSetAtP(raw_ptr<Matrix>(), n, (HyMatrix) value.value);
                    break;
                case MatrixElemTypeId.ComplexMatrix:
                    GenericSetAtP(raw_ptr<ComplexMatrix>(), n, (HyComplexMatrix) value.value);
                    break;
                case MatrixElemTypeId.UntypedObject:
                    GenericSetAtR(raw_ptr<QObject>(), n, (QObject) value);
                    break;
                case MatrixElemTypeId.FunctionPointer:
                    GenericSetAt(raw_ptr<QLambdaExpression>(), n, (QLambdaExpression) value.value);
                    break;
                case MatrixElemTypeId.TypeInfo:
                    GenericSetAt(raw_ptr<QTypeInfo>(), n, (QTypeInfo) value.value);
                    break;
                case MatrixElemTypeId.QValue:
                    GenericSetAt(raw_ptr<QValue>(), n, value);
                    break;
                case MatrixElemTypeId.String:
                    GenericSetAt(raw_ptr<string>(), n, (string) value);
                    break;
                default:
                    base.SetAt(n, value);
                    break;
            }
        }

        public override QValue GetAt(int n)
        {            
            // Read access first makes the host array current. Object kinds return with an added
            // reference (see the getters above); ids not listed go to the base getter.
            this.BeginRead();

            QValue result;

            switch (elemTypeId)
            {
                case MatrixElemTypeId.Single:
                    result = GenericGetAt(raw_ptr<float>(), n);
                    break;
                case MatrixElemTypeId.Double:
                    result = GenericGetAt(raw_ptr<double>(), n);
                    break;
                case MatrixElemTypeId.Half:
                    // Half values are wrapped in a QValue explicitly; the other numeric cases
                    // convert implicitly.
                    result = new QValue(GenericGetAt(raw_ptr<HalfFloat>(), n));
                    break;
                case MatrixElemTypeId.Int8:
                    result = GenericGetAt(raw_ptr<sbyte>(), n);
                    break;
                case MatrixElemTypeId.Int16:
                    result = GenericGetAt(raw_ptr<short>(), n);
                    break;
                case MatrixElemTypeId.Int32:
                    result = GenericGetAt(raw_ptr<int>(), n);
                    break;
                case MatrixElemTypeId.Int64:
                    result = GenericGetAt(raw_ptr<long>(), n);
                    break;
                case MatrixElemTypeId.UInt8:
                    result = GenericGetAt(raw_ptr<byte>(), n);
                    break;
                case MatrixElemTypeId.UInt16:
                    result = GenericGetAt(raw_ptr<ushort>(), n);
                    break;
                case MatrixElemTypeId.UInt32:
                    result = GenericGetAt(raw_ptr<uint>(), n);
                    break;
                case MatrixElemTypeId.UInt64:
                    result = GenericGetAt(raw_ptr<ulong>(), n);
                    break;
                case MatrixElemTypeId.TypedObjectPtr:
                    result = GenericGetAtP(raw_ptr<QTypedObject>(), n);
                    break;
                case MatrixElemTypeId.Matrix:
                    result = GenericGetAtP(raw_ptr<Matrix>(), n);
                    break;
                case MatrixElemTypeId.ComplexMatrix:
                    result = GenericGetAtP(raw_ptr<ComplexMatrix>(), n);
                    break;
                case MatrixElemTypeId.FunctionPointer:
                    result = GenericGetAt(raw_ptr<QLambdaExpression>(), n);
                    break;
                case MatrixElemTypeId.TypeInfo:
                    result = GenericGetAt(raw_ptr<QTypeInfo>(), n);
                    break;
                case MatrixElemTypeId.UntypedObject:
                    result = GenericGetAtR(raw_ptr<QObject>(), n);
                    break;
                case MatrixElemTypeId.QValue:
                    result = GenericGetAt(raw_ptr<QValue>(), n);
                    break;
                case MatrixElemTypeId.String:
                    result = GenericGetAt(raw_ptr<string>(), n);
                    break;
                default:
                    return base.GetAt(n);
            }

            return result;
        }

        /// <summary>
        /// QValue, string and untyped-object elements have no device representation, so
        /// AcquireDeviceResourcesForDevice refuses to allocate them on any device other than the
        /// managed one.
        /// </summary>
        private bool CanBeTransferredToDevice()
        {
            return elemTypeId != MatrixElemTypeId.QValue &&
                   elemTypeId != MatrixElemTypeId.String &&
                   elemTypeId != MatrixElemTypeId.UntypedObject;
        }

        /// <summary>
        /// Allocates a new device data chunk.
        /// </summary>
        public void AcquireDeviceResources(DeviceMemoryPool target)
        {
            // Allocation is left to the MemoryResource, with this matrix recorded as the owner.
            resource.Acquire(target, this);
        }

        /// <summary>
        /// Allocates a new device data chunk for the device specified by context and device.
        /// </summary>
        public void AcquireDeviceResourcesForDevice(ComputationEngine engine, IComputationDevice device, int index)
        {
            // index selects both the slot and the memory manager used. The cell check below throws
            // before any profiling or allocation starts.
            bool isManagedDevice = device == engine.ManagedDevice;
            int eventId = 0;
            AllocationFlags flags = AllocationFlags.None;
            IMemoryMgr memMgr = engine.MemoryMgrs[index];
            if (!isManagedDevice && !CanBeTransferredToDevice())
                throw new InvalidOperationException("Cannot allocate device resources for a cell matrix!");

            if (engine.profiler != null)
            {
                if (isManagedDevice)
                    engine.profiler.CpuProfilingStart(out eventId);
                else
                    engine.profiler.GpuProfilingStart(out eventId);
            }

            FormattedLayout layout = GetElemLayout(device);
            // A device slot whose element layout has size 0 is left unallocated. Example: index 2
            // with a zero-size layout returns here, while slot 0 always proceeds.
            if (index > 0 && layout.size == 0)
            {
                return;
            }
            // When concurrent kernels are enabled, the device has streams and the allocation is
            // only Likely to succeed, the host waits for the device and its command queue. Queued
            // work can then free memory before this allocation.
            if (engine.RuntimeSettings.EnableConcurrentKernelExecution && 
                device.DeviceContext.MaxConcurrentStreams > 0 && 
                memMgr.CanAllocate(this.numel * layout.size, flags) == CanAllocateResults.Likely)
            {
                ComputationEngine.Log(LogMsg.ExecutionFlow, "Hyperion: potentially out of memory due to queueing!");
                device.SynchronizeHost();
                device.DeviceContext.commandQueue.WaitAll();
            }
            resource.data[index].entitySize = layout.size;
            // Texture pools get numTextureChannels channels; every other pool gets 1.
            resource.data[index].ptr = memMgr.Allocate(elemTypeId, elemType, layout.size, 
                memMgr.Pool == MemoryPool.TextureMem ? numTextureChannels : 1, dims, flags, this);
            resource.data[index].isAllocated = true;
            // For the host slot, elem is pointed at the managed block's array, so the base Matrix
            // code reads and writes the same storage.
            if (isManagedDevice)
            {
                elem = (Array)((ManagedMemBlock)(object)resource.data[index].ptr.chunk).obj;
            }
            // Device-pool allocations are registered in the device's object store, which maps the
            // raw pointer to this matrix.
            if (device.DeviceContext.ObjectStore != null && memMgr.Pool == MemoryPool.Device)
            {
                device.DeviceContext.ObjectStore.Add(
                    device.UnifiedPointerToRaw(resource.data[index].ptr), this);
            }

            if (engine.profiler != null)
            {
                IntPtr devicePtr = UnifiedPtrTranslation.Current.Translate(resource.data[index].ptr);
                if (isManagedDevice)
                    engine.profiler.CpuProfilingEndMemoryOperation(eventId, CPUCommandTypes.MemoryMgr,
                        layout.size * numel, devicePtr, "mem_alloc");
                else
                {
                    IHyperionProfiler hyperionProfiler = engine.profiler as IHyperionProfiler;
                    if (hyperionProfiler != null)
                    {
                        hyperionProfiler.GpuProfilingEndMemoryOperation(eventId, GPUCommandTypes.MemoryMgr,
                            DeviceStreamId.MemoryMgtStream, 0, device.DeviceContext.deviceId - 1, layout.size * numel,
                            devicePtr.ToInt64(), "mem_alloc",
                            new[] { new DependencyInfo(oid, ReadWriteModes.ReadOnly) });
                    }
                    else
                    {
                        engine.profiler.GpuProfilingEndMemoryOperation(eventId, GPUCommandTypes.MemoryMgr,
                            DeviceStreamId.MemoryMgtStream, layout.size * numel, devicePtr.ToInt64(), "mem_alloc",
                            new[] { new DependencyInfo(oid, ReadWriteModes.ReadOnly) });
                    }
                }
            }
        }

        /// <summary>
        /// Adopts an existing pointer as slot index. All slots are marked outdated first, so the
        /// adopted slot becomes the only current and dirty copy. Unlike
        /// AcquireDeviceResourcesForDevice, it registers in the object store whatever the pool.
        /// </summary>
        public void InitializeDeviceResourcesForDeviceFromPtr(ComputationEngine engine, IComputationDevice device,
                                                        int index, UnifiedPtr ptr)
        {
            for (int i = 0; i < resource.data.Length; i++)
            {
                resource.data[i].isUp2date = false;
            }
            FormattedLayout layout = GetElemLayout(device);
            
            resource.data[index].entitySize = layout.size;
            resource.data[index].ptr = ptr;
            resource.data[index].isAllocated = true;
            resource.data[index].isDirty = true;
            resource.data[index].isUp2date = true;

            if (device.DeviceContext.ObjectStore != null)
            {
                device.DeviceContext.ObjectStore.Add(device.UnifiedPointerToRaw(ptr), this);
            }
        }

        /// <summary>
        /// Nested matrix layouts depend on elemMaxDims, since each entry also carries dimension
        /// data (see MarshalToBuffer). Typed-object layouts are looked up per device by deviceId;
        /// every other type uses the primitive layout.
        /// </summary>
        private FormattedLayout GetElemLayout(IComputationDevice device)
        {
            int deviceId = device.DeviceContext.deviceId;
            FormattedLayout layout;
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Matrix:
                    layout = device.DeviceContext.GetPrimitiveTypeLayout(elemTypeId, (int)elemMaxDims);
                    break;
                case MatrixElemTypeId.ComplexMatrix:
                    layout = device.DeviceContext.GetPrimitiveTypeLayout(elemTypeId, (int)elemMaxDims);
                    break;
                case MatrixElemTypeId.TypedObject:
                    TypedObjectInfo ti = TypedObjectInfo.Get(elemType).GetTypedObjectInfo();
                    layout = ((FormattedLayoutPerDevice)ti.layoutData).layouts[deviceId];
                    break;
                default:
                    layout = device.DeviceContext.GetPrimitiveTypeLayout(elemTypeId);
                    break;
            }
            return layout;
        }
        
        /// <summary>
        /// Frees the slots covered by target. If that includes the managed device, elem is cleared
        /// so the released host array is no longer referenced, and a later BeginRead allocates a
        /// new one.
        /// </summary>
        public void DisposeDeviceResources(DeviceMemoryPool target)
        {
            resource.Dispose(this, target);
            if (target.ContainsManagedDevice())
            {
                elem = null;
            }
        }

        /// <summary>
        /// Makes every slot in target current by copying from the slot that owns the newest data.
        /// </summary>
        public void TransferTo(DeviceMemoryPool target, IExecutionStream stream, bool nocopy)
        {
            if (isDisposed)
            {
                return;
            }
            // A member of a graph is transferred together with the whole graph.
            if (_graph != null)
            {
                _graph.TransferTo(target, stream, nocopy);
                return;
            }
            IComputationDevice dstDevice = target.PrimaryDevice;
            MemoryPool dstPool = target.Pool;
            MemoryResource.DeviceSpecificData[] data = resource.data;
            ComputationEngine engine = resource.engine;
            DeviceMemoryPool srcMemPool;
            resource.GetDataOwner(engine, out srcMemPool);
            // No owner means no slot holds data, so there is nothing to copy and nothing is
            // allocated.
            if (srcMemPool == null)
            {
                return;
            }
            IComputationDevice srcDevice = srcMemPool.PrimaryDevice;
            MemoryPool srcPool = srcMemPool.Pool;
            int pool = (int) srcMemPool;
            MemoryResource.DeviceSpecificData srcData = data[pool];
            // Same device and pool: the data is already there, so each allocated slot in the
            // target's id range is marked current.
            if (srcDevice == dstDevice && srcPool == dstPool)
            {
                for (int i = target.id_first; i <= target.id_last && i < engine.MemoryMgrs.Length; i++)
                {
                    data[i].isUp2date = data[i].isAllocated;
                }
                return;
            }

            // Flags are updated for the source and target pools before the per-slot copies below.
            resource.UpdateFlagsAfterTransfer(new DeviceMemoryPool(srcDevice, srcPool, pool), target, false);
            // Missing target slots are allocated and marked outdated. A slot is copied only when
            // it differs from the source and is not current.
            foreach (int p in target)
            {
                if (!data[p].isAllocated)
                {
                    AcquireDeviceResourcesForDevice(engine, dstDevice, p);
                    data[p].isUp2date = false;
                }

                if ((srcDevice != null) && (pool != p) && !data[p].isUp2date)
                {
                    ComputationEngine.Log(LogMsg.MemTransfer, "HyMatrix.TransferTo {0}x{1}x{2} {3}-{4} {5} ({6})",
                        dim1, dim2, dim3, pool, p, resource, ComputationEngine.logTarget);
                    // Typed objects that need marshalling are copied through byte buffers, like
                    // reference-counted elements.
                    bool isElemRefCountableBlittableClass = elemTypeId == MatrixElemTypeId.TypedObject && 
                        (TypedObjectInfo.Get(this.elemType).GetTypedObjectInfo().flags
                            & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) > 0;
                    // The slot is flagged current before any copying, so with nocopy it counts as
                    // current without any bytes being moved.
                    data[p].isUp2date = true;
                    if (nocopy)
                    {
                    }
                    else if (!IsElemRefCountable && !isElemRefCountableBlittableClass)
                    {
                        // Plain elements are copied byte for byte: numel * the source entity size.
                        engine.CopyMemory(this, srcDevice, srcData.ptr,
                            dstDevice, data[p].ptr, numel * srcData.entitySize, stream);
                    }
                    else if (srcDevice == engine.ManagedDevice)
                    {
                        // Host to device: the elements are marshalled into a managed byte buffer
                        // laid out for slot p, which is then wrapped and copied to the device. A
                        // reported size of 0 skips the copy.
                        long dstSizeInBytes;
                        ((IPinnable)this).QueryMarshalSize(p, out dstSizeInBytes);
                        if (dstSizeInBytes > 0L)
                        {
                            using (MemorySpan<byte> dstBuffer = new MemorySpan<byte>(new byte[dstSizeInBytes]))
                            {
                                ((IPinnable)this).MarshalToBuffer(p, dstBuffer, 0L, stream);
                                engine.CopyMemory(this, srcDevice,
                                    engine.ManagedMemoryMgr.Wrap(dstBuffer.Array, this),
                                    dstDevice, data[p].ptr, dstSizeInBytes, stream);
                            }
                        }
                    }
                    else
                    {
                        // Device to host: raw bytes go into a managed buffer. The stream is
                        // synchronized so the bytes are present before UnmarshalFromBuffer turns
                        // them back into elements, and the objects it lists for release are then
                        // released.
                        long srcSizeInBytes;
                        ((IPinnable) this).QueryMarshalSize(pool, out srcSizeInBytes);
                        using (MemorySpan<byte> srcBuffer = new MemorySpan<byte>(new byte[srcSizeInBytes]))
                        {
                            engine.CopyMemory(this, srcDevice, srcData.ptr, 
                                dstDevice, engine.ManagedMemoryMgr.Wrap(srcBuffer.Array, this),
                                srcSizeInBytes, stream);
                            if (stream != null)
                            {
                                stream.SynchronizeHost();
                            }
                            HashSet<IPinnableObject> createList = new HashSet<IPinnableObject>();
                            List<IPinnableObject> releaseList = new List<IPinnableObject>();
                            ((IPinnable)this).UnmarshalFromBuffer(pool, srcBuffer, 0L, stream, createList, releaseList);
                            foreach (IPinnableObject releaseObj in releaseList)
                            {
                                releaseObj.Release();
                            }
                        }
                    }
                }
                data[p].isUp2date = true;
            }
            // The source slot's contents now also exist in the target slots, so it is no longer
            // flagged dirty.
            if (pool >= 0)
            {
                data[pool].isDirty = false;
            }
        }
        
        /// <summary>
        /// Stacks matrices by rows. Every input needs the column count and element type of x[0] and
        /// at most two dimensions; t becomes the total row count.
        /// </summary>
        public static HyMatrix VertCat(params HyMatrix[] x)
        {
            int t = 0;
            int ncols = x[0].dim2;
            Type elemType = x[0].elemType;
            foreach (HyMatrix xi in x)
            {
                if (xi.dim2 != ncols)
                {
                    throw new InvalidOperationException("(vertical concatenation) matrix dimensions are incompatible!");
                }
                if (xi.numdims > 2)
                {
                    throw new InvalidOperationException("vertical concatenation not supported for 3-D data!");
                }
                if (xi.elemType != elemType)
                {
                    throw new InvalidOperationException(
                        "(vertical concatenation) all matrices must have the same type!");
                }
                t += xi.dim1;
            }
            ComputationEngine engine = x[0].resource.engine;
            const int assemblyThreshold = 512;
            // Results of at most 512 elements are built by the base Matrix.VertCat and wrapped by
            // the engine. Example: 3x4 over 2x4 gives 5 * 4 = 20 and takes this path.
            if (t * ncols <= assemblyThreshold)
            {
                return engine.CreateMatrix(Matrix.VertCat(x));
            }

            // Larger results are allocated at t x ncols, and each input is written into its row
            // range with unchecked slice assignment.
            HyMatrix R = new HyMatrix(engine, elemType, null, x[0].elemMaxDims, new int[] { t, ncols });
            int pos = 0;
            foreach (HyMatrix xI in x)
            {
                if (xI.dim1 == 1)
                {
                    engine.ArraySetSliceAt(R, new QValue[] { new QValue(pos), QValue.SliceIndexAll}, xI,
                                       BoundaryAccessMode.Unchecked);
                }
                else
                {
                    // Multi-row inputs get a row index vector from pos to pos + dim1 - 1. Example:
                    // 100x8 over 1x8 gives 808 elements; the first input fills rows 0..99 through
                    // Linspace(0, 99, 100), and the second is written to row 100 through the
                    // scalar index.
                    Matrix idxs = engine.MatrixFactory.Linspace(AllocationFlags.None, engine.TypeEnvironment.NativeScalarType, pos, pos + xI.dim1 - 1, xI.dim1);
                    engine.ArraySetSliceAt(R, new QValue[] { idxs, QValue.SliceIndexAll }, xI,
                                   BoundaryAccessMode.Unchecked);
                }
                pos = pos + xI.dim1;
            }
            return R;
        }

        /// <summary>
        /// Up to 512 elements are summed on the host. Larger inputs must be float; BeginRead brings
        /// them to the host first (as for Cumsum).
        /// </summary>
        public override double Sum()
        {
            const int MIN_ELEM_FOR_GPU = 512;
            if (numel <= MIN_ELEM_FOR_GPU)
            {
                return base.Sum();
            }
            if (elemTypeId != MatrixElemTypeId.Single)
            {
                throw new ApplicationException(String.Format("sum({0}) is not implemented.", GetTypeName()));
            }
            BeginRead();
            return base.Sum();
        }

        /// <summary>
        /// Same pattern as Sum: up to 512 elements use the base method directly; above that only
        /// single-precision data is accepted, so 600 Int32 elements throw.
        /// </summary>
        public override double Prod()
        {
            const int MIN_ELEM_FOR_GPU = 512;
            if (numel <= MIN_ELEM_FOR_GPU)
            {
                return base.Prod();
            }
            if (elemTypeId != MatrixElemTypeId.Single)
            {
                throw new ApplicationException(String.Format("prod({0}) is not implemented.", GetTypeName()));
            }
            BeginRead();
            return base.Prod();
        }

        public override Matrix Cumprod(int dim)
        {
            // The host copy is brought current, the base method computes on the host, and the
            // result is wrapped as an engine matrix.
            BeginRead();
            return resource.engine.CreateMatrix(base.Cumprod(dim));
        }

        public override Matrix Cumsum(int dim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Cumsum(dim));
        }

        public override Matrix Cummin(int dim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Cummin(dim));
        }

        public override Matrix Cummax(int dim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Cummax(dim));
        }
        
        /// <summary>
        /// Up to 512 elements use the base method; larger inputs must be single precision and are
        /// read on the host.
        /// </summary>
        public override double Minimum()
        {
            const int MIN_ELEM_FOR_GPU = 512;
            if (numel <= MIN_ELEM_FOR_GPU)
            {
                return base.Minimum();
            }
            
            if (elemTypeId != MatrixElemTypeId.Single)
            {
                throw new ApplicationException(String.Format("min({0}) is not implemented.", GetTypeName()));
            }
            BeginRead();
            return base.Minimum();
        }

        public override double Maximum()
        {
            const int MIN_ELEM_FOR_GPU = 512;
            if (numel <= MIN_ELEM_FOR_GPU)
            {
                return base.Maximum();
            }
            if (elemTypeId != MatrixElemTypeId.Single)
            {
                throw new ApplicationException(String.Format("max({0}) is not implemented.", GetTypeName()));
            }
            BeginRead();
            return base.Maximum();
        }

        /// <summary>
        /// Small inputs are reduced on the host. Larger single-precision inputs call the engine
        /// function mindim through the evaluation stack: this matrix and dim are pushed, the
        /// two-argument call runs, and the result is popped.
        /// </summary>
        public override Matrix Minimum(int dim)
        {
            const int MIN_ELEM_FOR_GPU = 512;
            ComputationEngine engine = resource.engine;
            if (numel <= MIN_ELEM_FOR_GPU)
            {
                BeginRead();
                return engine.CreateMatrix(base.Minimum(dim));
            }

            if (elemTypeId != MatrixElemTypeId.Single)
            {
                throw new ApplicationException(String.Format("mindim({0},int) is not implemented.", GetTypeName()));
            }
            
            engine.EvaluationStack.PushRef(this);
            engine.EvaluationStack.Push(dim);
            engine.FunctionCall("mindim", 2);
            Matrix m = (Matrix)engine.EvaluationStack.Pop();
            return m;
        }

        /// <summary>
        /// Same as Minimum(int), with the engine function maxdim.
        /// </summary>
        public override Matrix Maximum(int dim)
        {
            const int MIN_ELEM_FOR_GPU = 512;
            ComputationEngine engine = resource.engine;
            if (numel <= MIN_ELEM_FOR_GPU)
            {
                BeginRead();
                return engine.CreateMatrix(base.Maximum(dim));
            }
            if (elemTypeId != MatrixElemTypeId.Single)
            {
                throw new ApplicationException(String.Format("maxdim({0},int) is not implemented.", GetTypeName()));
            }

            engine.EvaluationStack.PushRef(this);
            engine.EvaluationStack.Push(dim);
            engine.FunctionCall("maxdim", 2);
            Matrix m = (Matrix)engine.EvaluationStack.Pop();
            return m;
        }
        
        /// <summary>
        /// The host copy is brought current, and the base result is wrapped as an engine matrix.
        /// </summary>
        public override Matrix Replicate(int[] cnt)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Replicate(cnt));
        }


        public override Matrix ShuffleDims(params int[] newDim)
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.ShuffleDims(newDim));
        }

        public override Matrix Transpose()
        {
            BeginRead();
            return resource.engine.CreateMatrix(base.Transpose());
        }
                
        /// <summary>
        /// A graph member answers for the whole graph; otherwise only this matrix's slots are
        /// checked.
        /// </summary>
        public bool IsTransferNeeded(DeviceMemoryPool target)
        {
            return (_graph != null) ? _graph.IsTransferNeeded(target) : resource.IsTransferNeeded(target);
        }

        public bool IsPinned(DeviceMemoryPool target)
        {
            if (_graph != null)
            {
                return _graph.IsPinned(target);
            }
            // Without a graph, only the first slot of the target pool is checked.
            int resId = target.id_first;
            return resource.IsPinned(resId);
        }

        /// <summary>
        /// The data owner is taken from the graph when there is one, otherwise from this matrix's
        /// own slots.
        /// </summary>
        private void GetLocalDataOwner(ComputationEngine engine, out DeviceMemoryPool srcDevMemPool)
        {
            if (_graph == null)
            {
                resource.GetDataOwner(engine, out srcDevMemPool);
            }
            else
            {
                _graph.GetLocalDataOwner(out srcDevMemPool, null);
            }
        }

        public UnifiedPtr GetUnifiedPointer(DeviceMemoryPool target)
        {
            // Always the pointer of the target pool's first slot.
            return resource.GetRawPointer(target.id_first);
        }

        /// <summary>
        /// The graph is marked, and this matrix's own allocated slots in target are flagged dirty
        /// too; unallocated slots are skipped.
        /// </summary>
        public void MarkDirty(DeviceMemoryPool target)
        {
            if (_graph != null)
            {
                _graph.MarkDirty(target);
            }
            foreach (int resId in target)
            {
                if (resource.data[resId].isAllocated)
                {
                    resource.data[resId].isDirty = true;
                }
            }
        }

        /// <summary>
        /// Without a graph the pin state is recorded here. The first pin of a matrix with
        /// reference-counted elements creates a HyGraph rooted at this matrix and pins through it,
        /// and that graph pin replaces the direct transfer.
        /// </summary>
        void IPinnable.SetPinnedState(DeviceMemoryPool target, bool pinned, ReadWriteModes readWriteMode, IExecutionStream stream)
        {
            if (_graph != null)
            {
                _graph.SetPinnedState(target, pinned, readWriteMode, stream);
            }
            else
            {
                resource.SetPinnedState((int)target, pinned);
                if (pinned && IsElemRefCountable)
                {
                    _graph = new HyGraph(this, target, stream);
                    _graph.SetPinnedState(target, pinned, readWriteMode, stream);
                    return;
                }
            }
            // Pinning stale data triggers a transfer; whether bytes are actually copied depends on
            // the access mode, through Pin.IsNoCopy.
            if (pinned && IsTransferNeeded(target))
            {
                TransferTo(target, stream, Pin.IsNoCopy(readWriteMode));
            }            
        }

        /// <summary>
        /// In a graph, dirty means any member is dirty for that pool.
        /// </summary>
        bool IPinnableObject.IsDirty(DeviceMemoryPool target)
        {
            if (_graph == null)
            {
                return this.resource.data[(int)target].isDirty;
            }
            return _graph.IsAnyDirty(target);
        }

        /// <summary>
        /// In a graph, up to date means no member is outdated for that pool.
        /// </summary>
        bool IPinnableObject.IsUptodate(DeviceMemoryPool target)
        {
            if (_graph == null)
            {
                return resource.data[(int)target].isUp2date;
            }
            return !_graph.IsAnyOutdated(target);
        }

        /// <summary>
        /// Allocation is always reported from this matrix's own slots, even inside a graph.
        /// </summary>
        bool IPinnable.IsAllocated(DeviceMemoryPool target)
        {
            return resource.data[(int)target].isAllocated;
        }

        bool IPinnable.IsPinned(DeviceMemoryPool target)
        {
            if (_graph == null)
            {
                return resource.IsPinned((int)target);
            }
            return _graph.IsPinned(target);
        }

        bool IPinnable.IsPinned()
        {
            if (_graph == null)
            {
                return this.resource.IsPinned();
            }
            return _graph.IsPinned();
        }

        public int ExternalRefCount
        {
            get { return ext_ref_count; }
        }

        Pin IPinnable.Pin { get; set; }
        uint IPinnable.SchedulingMask {get; set;}

        /// <summary>
        /// The setter casts to HyGraph, so assigning any other IObjectGraph implementation throws
        /// InvalidCastException.
        /// </summary>
        public IObjectGraph Graph
        {
            get
            {
                return _graph;
            }
            set
            {
                _graph = (HyGraph) value;
            }
        }

        int IPinnable.GetOid()
        {
            return oid;            
        }

        /// <summary>
        /// Drops only the internal count and reports whether it reached zero; disposing is left to
        /// the caller.
        /// </summary>
        bool IPinnableObject.InternalReleaseRef()
        {
            ComputationEngine.Log(LogMsg.Object, "oid {0}: decreased int_refcount to (int: {1}, ext: {2})",
                oid, ref_count - 1, ext_ref_count);
            return (--ref_count) == 0;
        }

        /// <summary>
        /// Internal links raise ref_count alone, leaving the external count unchanged.
        /// </summary>
        void IPinnableObject.InternalAddref()
        {
            ref_count++;
            ComputationEngine.Log(LogMsg.Object, "oid {0}: increased int_refcount to (int: {1}, ext: {2})",
                oid, ref_count, ext_ref_count);
        }

        /// <summary>
        /// Drops the references held by each stored element. Children whose count reaches zero are
        /// queued for the caller's disposal loop. Lambda closures are disposed at once and their
        /// expressions released, and string payloads are released. Nothing happens when there is no
        /// host array.
        /// </summary>
        void IPinnableObject.InternalReleaseRefs(Queue<IPinnableObject> releaseList)
        {
            if (elem == null)
            {
                return;
            }
            switch (elemTypeId)
            {
                case MatrixElemTypeId.TypedObjectPtr:
                case MatrixElemTypeId.Matrix:
                case MatrixElemTypeId.ComplexMatrix:
                    {
                        IPinnableObject childObj;
                        IPinnableObject[] objs = (IPinnableObject[])(object)elem;
                        for (int i = 0; i < numel; i++)
                        {
                            childObj = objs[i];
                            if (childObj != null && childObj.InternalReleaseRef())
                            {
                                releaseList.Enqueue(childObj);
                            }
                        }
                    }
                    break;
                case MatrixElemTypeId.FunctionPointer:
                    {
                        IPinnableObject childObj;
                        QLambdaExpression[] lambdaExpr = (QLambdaExpression[]) (object) elem;
                        for (int i = 0; i < numel; i++)
                        {
                            QLambdaExpression expr = lambdaExpr[i];
                            if (expr != null)
                            {
                                childObj = (IPinnableObject)expr.closure;
                                if (childObj != null)
                                {
                                    if (childObj.InternalReleaseRef())
                                    {
                                        childObj.Dispose(false);
                                    }
                                    expr.Release();
                                }
                            }
                        }
                    }                    
                    break;
                case MatrixElemTypeId.QValue:
                    {
                        IPinnableObject childObj;
                        QValue[] values = (QValue[])(object)elem;
                        for (int i = 0; i < numel; i++)
                        {
                            QValue value = values[i];
                            switch (value.type)
                            {
                                case QValue.Types.QVT_MATRIX:
                                case QValue.Types.QVT_COMPLEXMATRIX:
                                case QValue.Types.QVT_UNTYPEDOBJECT:
                                    childObj = (IPinnableObject)value.value;
                                    if (childObj != null && childObj.InternalReleaseRef())
                                    {
                                        releaseList.Enqueue(childObj);
                                    }
                                    break;
                                case QValue.Types.QVT_TYPEDOBJECT:
                                    if (value.value != null)
                                    {
                                        childObj = (IPinnableObject)value.value;
                                        if (childObj.InternalReleaseRef())
                                        {
                                            releaseList.Enqueue(childObj);
                                        }
                                    }
                                    break;
                                case QValue.Types.QVT_STRING:
                                    if (value.value != null)
                                    {
                                        ((IRefCountable)value.value).Release();
                                    }
                                    break;
                                case QValue.Types.QVT_LAMBDAEXPRESSION:
                                    childObj = (IPinnableObject)((QLambdaExpression)value).closure;
                                    if (childObj != null)
                                    {
                                        if (childObj.InternalReleaseRef())
                                        {
                                            childObj.Dispose(false);
                                        }
                                        ((QLambdaExpression)value).Release();
                                    }
                                    break;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Yields the same children that InternalReleaseRefs releases, without changing counts;
        /// strings are not included. As an iterator, the elem check runs when enumeration starts,
        /// not when the method is called.
        /// </summary>
        System.Collections.Generic.IEnumerable<IPinnableObject> IPinnableObject.EnumLinkedObjects()
        {
            if (elem == null)
            {
                yield break;
            }
            IPinnableObject childObj;

            switch (elemTypeId)
            {
                case MatrixElemTypeId.TypedObjectPtr:
                case MatrixElemTypeId.Matrix:
                case MatrixElemTypeId.ComplexMatrix:
                    {
                        object[] objs = (object[])elem;
                        for (int i = 0; i < numel; i++)
                        {
                            childObj = (IPinnableObject)objs[i];
                            if (childObj != null)
                            {
                                yield return childObj;
                            }
                        }
                    }
                    break;
                case MatrixElemTypeId.FunctionPointer:
                    {
                        QLambdaExpression[] lambdaExpr = (QLambdaExpression[])(object)elem;
                        for (int i = 0; i < numel; i++)
                        {
                            QLambdaExpression expr = lambdaExpr[i];
                            childObj = expr != null ? (IPinnableObject)expr.closure : null;
                            if (childObj != null)
                            {
                                yield return childObj;
                            }
                        }
                    }
                    break;
                case MatrixElemTypeId.QValue:
                    {
                        QValue[] values = (QValue[])(object)elem;
                        for (int i = 0; i < numel; i++)
                        {
                            QValue value = values[i];
                            switch (value.type)
                            {
                                case QValue.Types.QVT_MATRIX:
                                case QValue.Types.QVT_COMPLEXMATRIX:
                                case QValue.Types.QVT_UNTYPEDOBJECT:
                                    childObj = (IPinnableObject)value.value;
                                    if (childObj != null)
                                    {
                                        yield return childObj;
                                    }
                                    break;
                                case QValue.Types.QVT_TYPEDOBJECT:
                                    childObj = (IPinnableObject)value.value;
                                    if (childObj != null)
                                    {
                                        yield return childObj;
                                    }
                                    break;
                                case QValue.Types.QVT_LAMBDAEXPRESSION:
                                    childObj = (IPinnableObject)((QLambdaExpression)value).closure;
                                    if (childObj != null)
                                    {
                                        yield return childObj;
                                    }
                                    break;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs at most once per object.
        /// </summary>
        void IPinnableObject.Dispose(bool isExternal)
        {
            if (isDisposed)
            {
                return;
            }
            ComputationEngine.Log(LogMsg.Object, new Lazy<string>(() =>
                        String.Format("oid {0}: dispose matrix {1}({2},{3},{4})",
                            oid, GetTypeInfo().ToString(), dim1, dim2, dim3)));
            // Children are reached through the host array, so reference-counted matrices first
            // bring the host copy current.
            if (IsElemRefCountable)
            {
                DeviceMemoryPool target = DeviceMemoryPool.Managed;
                if (IsTransferNeeded(target))
                {
                    TransferTo(DeviceMemoryPool.Managed, null, false);
                }
            }

            // Flagging disposal before the cascade makes any path that reaches this object again
            // return at once.
            isDisposed = true;
            
            // Breadth-first release: each dequeued object drops its children's references, which
            // queues those reaching zero, and is then disposed. Example: if A alone holds B,
            // disposing A drops B to zero, and B releases its own children next. This object's
            // Dispose(false) in the loop returns at once because the flag is set.
            if (isExternal && IsElemRefCountable)
            {
                Queue<IPinnableObject> releaseList = new Queue<IPinnableObject>();
                releaseList.Enqueue(this);
                while (releaseList.Count > 0)
                {
                    IPinnableObject curPObj = releaseList.Dequeue();
                    curPObj.InternalReleaseRefs(releaseList);
                    curPObj.Dispose(false);
                }
            }

            // Every slot is freed after the cascade, and the matrix then leaves its graph.
            DisposeDeviceResources(DeviceMemoryPool.All);
            if (_graph != null)
            {
                _graph.RemoveMember(this);                
            }
        }

        public MemoryResource MemResource
        {
            get { return resource;  }
        }

        /// <summary>
        /// An allocated slot uses its recorded entity size; otherwise the layout of that memory
        /// manager's primary device is used. Example: 10 elements with a 16-byte layout need 160
        /// bytes.
        /// </summary>
        void IPinnable.QueryMarshalSize(int dstResId, out long numBytes)
        {
            if (resource.data[dstResId].isAllocated)
            {
                numBytes = (long)resource.data[dstResId].entitySize * numel;
            }
            else
            {
                IComputationDevice device = resource.engine.MemoryMgrs[dstResId].PrimaryDevice;
                FormattedLayout layout = GetElemLayout(device);
                numBytes = layout.size * numel;
            }
        }

        void IPinnable.MarshalToBuffer(int dstResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream)
        {
            int size = resource.data[dstResId].entitySize;
            IComputationDevice device = resource.engine.MemoryMgrs[dstResId].PrimaryDevice;
            // Ids up to UInt64 in enum order are primitive and copied in bulk.
            if (elemTypeId <= MatrixElemTypeId.UInt64)
            {
                buffer.BlockCopyFromArray(elem, 0, offset, numel);
            }
            else 
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.TypedObjectPtr:
                        IRefCountable[] srcArr = raw_ptr<IRefCountable>();
                        for (int i = 0; i < numel; i++)
                        {
                            byte[] objBytes = 
                                device.MarshalPointer(new QValue(QValue.Types.QVT_TYPEDOBJECT, srcArr[i]));
                            buffer.BlockCopyFromArray(objBytes, 0, offset, objBytes.Length);
                            offset += size;
                        }
                        break;
                    // Each lambda entry is split in half: the first half holds the expression
                    // pointer and the second the closure pointer.
                    case MatrixElemTypeId.FunctionPointer:
                        QLambdaExpression[] srcLambdaArr = raw_ptr<QLambdaExpression>();
                        for (int i = 0; i < numel; i++)
                        {
                            byte[] objBytes = 
                                device.MarshalPointer(new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, srcLambdaArr[i]));
                            buffer.BlockCopyFromArray(objBytes, 0, offset, size / 2);
                            objBytes = 
                                device.MarshalPointer(new QValue(QValue.Types.QVT_TYPEDOBJECT, srcLambdaArr[i].closure));
                            buffer.BlockCopyFromArray(objBytes, 0, offset+size/2, size / 2);
                            offset += size;
                        }
                        break;
                    // Each entry holds the element pointer followed by dimension data: numel as
                    // one int32 when elemMaxDims is 1, otherwise one int32 per dimension, all zero
                    // for a null element. The rest of the entry is skipped. Example: with a
                    // 24-byte entry and 8 pointer bytes, dims go at +8 and +12, and the next entry
                    // starts at +24.
                    case MatrixElemTypeId.Matrix:
                        Matrix[] srcMat = raw_ptr<Matrix>();
                        int maxdims = (int) elemMaxDims;
                        
                        for (int i = 0; i < numel; i++)
                        {
                            byte[] objBytes =
                                device.MarshalPointer(new QValue(QValue.Types.QVT_MATRIX, srcMat[i]));
                            buffer.BlockCopyFromArray(objBytes, 0, offset, objBytes.Length);
                            offset += objBytes.Length;
                            if (maxdims == 1)
                            {
                                buffer.WriteInt32(offset, srcMat[i] != null ? Math2.LongToInt(srcMat[i].numel) : 0);                                                        
                            }
                            else
                            {
                                for (int j = 0; j < maxdims; j++)
                                {
                                    buffer.WriteInt32(offset+4*j, srcMat[i] != null ? srcMat[i].dims[j] : 0);                                    
                                }
                            }
                            offset += size - objBytes.Length;
                        }
                        break;
                    case MatrixElemTypeId.ComplexMatrix:
                        ComplexMatrix[] srcCMat = raw_ptr<ComplexMatrix>();
                        int cmaxdims = (int)elemMaxDims;

                        for (int i = 0; i < numel; i++)
                        {
                            byte[] objBytes =
                                device.MarshalPointer(new QValue(QValue.Types.QVT_COMPLEXMATRIX, srcCMat[i]));
                            buffer.BlockCopyFromArray(objBytes, 0, offset, objBytes.Length);
                            offset += objBytes.Length;
                            if (cmaxdims == 1)
                            {
                                buffer.WriteInt32(offset, srcCMat[i] != null ? Math2.LongToInt(srcCMat[i].numel) : 0);
                            }
                            else
                            {
                                for (int j = 0; j < cmaxdims; j++)
                                {
                                    buffer.WriteInt32(offset + 4 * j, srcCMat[i] != null ? srcCMat[i].dims[j] : 0);
                                }
                            }
                            offset += size - objBytes.Length;
                        }
                        break;
                    case MatrixElemTypeId.TypedObject:
                        if (numel > 0)
                        {
                            TypedObjectInfo structInfo = TypedObjectInfo.Get(elemType).GetTypedObjectInfo();
                            FormattedLayoutPerDevice structLayouts = (FormattedLayoutPerDevice)structInfo.layoutData;
                            // Blittable structs without a base class are copied in bulk. Otherwise
                            // each element is fetched with an added reference, marshals itself at
                            // its offset and is released.
                            if (structInfo.BaseClass == null && structLayouts.IsBlittable(0, dstResId))
                            {
                                buffer.BlockCopyFromArray(elem, 0, offset, numel);
                            }
                            else
                            {
                                for (int i = 0; i < numel; i++)
                                {
                                    IPinnableObject structObj = (IPinnableObject)GetAt(i).value;
                                    ((IPinnable)structObj).MarshalToBuffer(dstResId, buffer, offset, stream);
                                    offset += size;
                                    structObj.Release();
                                }
                            }
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Reverses MarshalToBuffer: primitives are copied back in bulk, and pointer entries are
        /// resolved by the device into objects, with newly created ones collected in createList.
        /// </summary>
        void IPinnable.UnmarshalFromBuffer(int srcResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream, 
            HashSet<IPinnableObject> createList, List<IPinnableObject> releaseList)
        {
            int size = resource.data[srcResId].entitySize;
            IComputationDevice device = resource.engine.MemoryMgrs[srcResId].PrimaryDevice;
            if (elemTypeId <= MatrixElemTypeId.UInt64)
            {
                buffer.BlockCopyToArray(elem, 0, offset, numel);
            }
            else
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.TypedObjectPtr:
                        IRefCountable[] objArray = raw_ptr<IRefCountable>();
                        QTypeInfo objType = TypedObjectInfo.Get(elemType);
                        for (int i = 0; i < numel; i++)
                        {
                            QValue newValue = device.UnmarshalPointer(buffer, offset, objType, createList);
                            // An element is replaced only when the resolved object differs, which
                            // avoids an unlink and relink of an unchanged element. InternalSetAt
                            // stores it without opening write access again.
                            if (!ReferenceEquals(newValue.value, objArray[i]))
                            {
                                InternalSetAt(i, newValue);
                            }
                            offset += size;
                        }
                        break;
                    case MatrixElemTypeId.FunctionPointer:
                        QLambdaExpression[] srcLambdaArr = raw_ptr<QLambdaExpression>();
                        for (int i = 0; i < numel; i++)
                        {
                            QValue newValue = device.UnmarshalPointer(buffer, offset, QTypeInfo.Lambda_expr, createList);
                            if (!ReferenceEquals(newValue.value, srcLambdaArr[i]))
                            {
                                InternalSetAt(i, newValue);
                            }
                            offset += size;
                        }
                        break;
                    case MatrixElemTypeId.Matrix:
                        Matrix[] objMat = (Matrix[]) elem;
                        // The nested matrix type comes from elemMaxDims: 1 gives Vec, 2 gives Mat,
                        // anything else gives Cube.
                        QTypeInfo type =
                            (int) elemMaxDims == 1 ? QTypeInfo.Vec : 
                            (int) elemMaxDims == 2 ? QTypeInfo.Mat : QTypeInfo.Cube;
                        for (int i = 0; i < numel; i++)
                        {
                            QValue newValue = device.UnmarshalPointer(buffer, offset, type, createList);
                            if (!ReferenceEquals(newValue.value, objMat[i]))
                            {
                                InternalSetAt(i, newValue);
                            }
                            offset += size;
                        }
                        break;
                    case MatrixElemTypeId.ComplexMatrix:
                        ComplexMatrix[] objCMat = (ComplexMatrix[])elem;
                        QTypeInfo ctype =
                            (int)elemMaxDims == 1 ? QTypeInfo.Cvec :
                            (int)elemMaxDims == 2 ? QTypeInfo.Cmat : QTypeInfo.Ccube;
                        for (int i = 0; i < numel; i++)
                        {
                            QValue newValue = device.UnmarshalPointer(buffer, offset, ctype, createList);
                            if (!ReferenceEquals(newValue.value, objCMat[i]))
                            {
                                InternalSetAt(i, newValue);
                            }
                            offset += size;
                        }
                        break;
                    case MatrixElemTypeId.TypedObject:
                        if (numel > 0)
                        {
                            TypedObjectInfo structInfo = TypedObjectInfo.Get(elemType).GetTypedObjectInfo();
                            FormattedLayoutPerDevice structLayouts = (FormattedLayoutPerDevice)structInfo.layoutData;
                            if (structInfo.BaseClass == null && structLayouts.IsBlittable(srcResId, 0))
                            {
                                buffer.BlockCopyToArray(elem, 0, offset, numel);
                            }
                            else
                            {
                                ComputationEngine engine = resource.engine;
                                for (int i = 0; i < numel; i++)
                                {
                                    // Each non-blittable struct is created fresh, filled from the
                                    // buffer and stored through SetAt. The creator's reference is
                                    // then released, leaving the matrix's link as the one that
                                    // keeps it.
                                    HyStruct structObj = structInfo.CreateInstance<HyStruct>(engine, true, null);
                                    ((IPinnable)structObj).UnmarshalFromBuffer(srcResId, buffer, offset, stream, createList, releaseList);
                                    SetAt(i, (QTypedObject)structObj);
                                    structObj.Release();
                                    offset += size;
                                }
                            }
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// With decRef the external count is shown as if one reference had already been dropped;
        /// the memory part shows the graph when the matrix belongs to one.
        /// </summary>
        public override string DebugInfoToString(bool decRef)
        {
            return String.Format("ref count: {0}, ext ref count: {1}, mem: {2}", 
                        ref_count, decRef ? ext_ref_count - 1 : ext_ref_count, 
                        (_graph!=null) ? _graph.ToString() : resource.ToString());
        }
        
        public override void CopyToOpenGLTexture(OpenTK.Graphics.OpenGL.TextureTarget texTarget,
            uint bufferId, uint textureId, ref Quasar.Computations.Interfaces.ICopyToOpenGLTextureData transferData)
        {

            OpenTK.Graphics.OpenGL.PixelInternalFormat format;
            // The last dimension chooses the channel layout: 3 gives RGB, 4 gives RGBA, anything
            // else gives luminance. Example: a 480x640x3 image is RGB, while a plain 480x640
            // matrix has 640 there and is luminance.
            int numChannels = dims[numdims - 1];

            OpenTK.Graphics.OpenGL.PixelFormat texFormat =
                numChannels == 3 ? OpenTK.Graphics.OpenGL.PixelFormat.Rgb :
                numChannels == 4 ? OpenTK.Graphics.OpenGL.PixelFormat.Rgba :
                                   OpenTK.Graphics.OpenGL.PixelFormat.Luminance;
            
            ComputationEngine engine = resource.engine;
            DeviceMemoryPool accMemPool = null;
            
            engine.PinnableAccess(this, ReadWriteModes.ReadOnly);

            // Slots are searched from the highest index down for a device pool that is already
            // current. If none matches, accMemPool ends as slot 0's pool, and the managed device
            // check below hands over to the host implementation.
            for (int i = resource.data.Length - 1; i >= 0; i--)
            {
                accMemPool = engine.MemoryMgrs[i].DeviceMemoryPool;
                if (accMemPool.Pool == MemoryPool.Device && !IsTransferNeeded(accMemPool))
                {
                    break;
                }
            }
            IComputationDevice device = accMemPool.PrimaryDevice;
            if (device == engine.ManagedDevice)
            {
                base.CopyToOpenGLTexture(texTarget, bufferId, textureId, ref transferData);
                return;
            }
            
            // Without OpenGL interop, a CUDA device's data is moved to the first CUDA pool and
            // used from there; any other device falls back to the base host implementation.
            if (!device.QueryProperty(DeviceProperties.SupportsOpenGLInterop, null))
            {
                if ((device.Units.First().TargetPlatform & PlatformTargets.NVidia_CUDA) > 0)
                {
                    accMemPool = engine.GetCudaDevPool(0);
                    TransferTo(accMemPool, null, false);
                    device = accMemPool.PrimaryDevice;
                }
                else
                {
                    base.CopyToOpenGLTexture(texTarget, bufferId, textureId, ref transferData);
                    return;
                }
            }

            // The internal format follows the pixel type: floating-point data becomes 16-bit float
            // formats when half-float pixels were chosen, otherwise 32-bit float formats.
            OpenTK.Graphics.OpenGL.PixelType pixType = GetOpenGLPixelType(engine, device);

            UnifiedPtr accPtr = resource.GetRawPointer((int)accMemPool);

            switch (elemTypeId)
            {
                case MatrixElemTypeId.Single:
                case MatrixElemTypeId.Double:
                case MatrixElemTypeId.Half:
                    if (pixType == OpenTK.Graphics.OpenGL.PixelType.HalfFloat)
                    {                        
                        format = 
                            numChannels == 3 ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgb16f :
                            numChannels == 4 ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba16f :
                                               (OpenTK.Graphics.OpenGL.PixelInternalFormat)OpenTK.Graphics.OpenGL.ArbTextureFloat.Luminance16fArb;
                    }
                    else
                    {
                        format = 
                            numChannels == 3 ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgb32f :
                            numChannels == 4 ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba32f :
                                               (OpenTK.Graphics.OpenGL.PixelInternalFormat)OpenTK.Graphics.OpenGL.ArbTextureFloat.Luminance32fArb;
                    }
                    break;
                default:
                    format = 
                        numChannels == 3 ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgb :
                        numChannels == 4 ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba :
                            OpenTK.Graphics.OpenGL.PixelInternalFormat.Luminance;
                    break;
            }

            // The pixel unpack buffer is bound and registered with the device, which copies the
            // matrix into it only when some slot owns data.
            OpenTK.Graphics.OpenGL.GL.BindBuffer(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, bufferId);
            device.RegisterOpenGLBuffer(bufferId);
            DeviceMemoryPool srcDevMemPool;
            resource.GetDataOwner(engine, out srcDevMemPool);
            if (srcDevMemPool != null)
            {
                device.TransferBufferToOpenGL(bufferId, elemTypeId, accPtr, ElemSize * numel, null);
            }
            
            // bind texture
            OpenTK.Graphics.OpenGL.GL.BindTexture(texTarget, textureId);
            // A texture that is resident and already dim2 wide and dim1 high is updated in place;
            // otherwise its storage is specified again. The null data pointer makes OpenGL read
            // from the bound unpack buffer, and alignment 1 stops rows from being read as padded.
            if (texTarget == OpenTK.Graphics.OpenGL.TextureTarget.Texture2D ||
                texTarget == OpenTK.Graphics.OpenGL.TextureTarget.Texture2DArray)
            {
                bool resident;
                int width = 0;
                int height = 0;
                
                OpenTK.Graphics.OpenGL.GL.AreTexturesResident(1, ref textureId, out resident);
                if (resident)
                {
                    OpenTK.Graphics.OpenGL.GL.GetTexLevelParameter(texTarget, 0, 
                        OpenTK.Graphics.OpenGL.GetTextureParameter.TextureWidth, out width);
                    OpenTK.Graphics.OpenGL.GL.GetTexLevelParameter(texTarget, 0, 
                        OpenTK.Graphics.OpenGL.GetTextureParameter.TextureHeight, out height);
                }
                
                OpenTK.Graphics.OpenGL.GL.PixelStore(OpenTK.Graphics.OpenGL.PixelStoreParameter.UnpackAlignment, 1);
                if (resident && height == dim1 && width == dim2)
                {
                    OpenTK.Graphics.OpenGL.GL.TexSubImage2D(texTarget, 0, 0, 0, dim2, dim1, texFormat, pixType, IntPtr.Zero);
                }
                else
                {
                    OpenTK.Graphics.OpenGL.GL.TexImage2D(texTarget, 0, format, dim2, dim1, 0, texFormat, pixType, IntPtr.Zero);       
                }
            }
            else if (texTarget == OpenTK.Graphics.OpenGL.TextureTarget.Texture3D)
            {
                // 3-D textures take dim3 as width, dim2 as height and dim1 as depth.
                OpenTK.Graphics.OpenGL.GL.PixelStore(OpenTK.Graphics.OpenGL.PixelStoreParameter.UnpackAlignment, 1);
                OpenTK.Graphics.OpenGL.GL.TexImage3D(texTarget, 0, format, dim3, dim2, dim1, 0, texFormat, pixType, IntPtr.Zero);
            }
            else
            {
                throw new NotSupportedException("(copy_to_opengl) Unsupported texture target!");
            }
            // Filters are set to nearest for minification and linear for magnification; the buffer
            // is then unbound and unregistered from the device.
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMinFilter, (int)OpenTK.Graphics.OpenGL.TextureMinFilter.Nearest);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMagFilter, (int)OpenTK.Graphics.OpenGL.TextureMagFilter.Linear);

            // unbind PBO
            OpenTK.Graphics.OpenGL.GL.BindBuffer(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, 0);

            device.UnregisterOpenGLBuffer(bufferId);
        }

        /// <summary>
        /// Maps the element type to an OpenGL pixel type. Single uses half floats only when the
        /// runtime settings ask for it and the device supports 16-bit float textures; Double is
        /// sent as Float. 64-bit integers and object types throw.
        /// </summary>
        private OpenTK.Graphics.OpenGL.PixelType GetOpenGLPixelType(ComputationEngine engine, IComputationDevice device)
        {
            OpenTK.Graphics.OpenGL.PixelType pixType;
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.Byte;
                    break;
                case MatrixElemTypeId.UInt8:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.UnsignedByte;
                    break;
                case MatrixElemTypeId.Int16:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.Short;
                    break;
                case MatrixElemTypeId.UInt16:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.UnsignedShort;
                    break;
                case MatrixElemTypeId.Int32:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.Int;
                    break;
                case MatrixElemTypeId.UInt32:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.UnsignedInt;
                    break;
                case MatrixElemTypeId.Single:
                    if (engine.RuntimeSettings.UseHW16bitFloatTextures && 
                        device.QueryProperty(DeviceProperties.Supports16bitFloatTextures, null))
                    {
                        pixType = OpenTK.Graphics.OpenGL.PixelType.HalfFloat;
                    }
                    else
                    {
                        pixType = OpenTK.Graphics.OpenGL.PixelType.Float;
                    }
                    break;
                case MatrixElemTypeId.Double:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.Float;
                    break;
                case MatrixElemTypeId.Half:
                    pixType = OpenTK.Graphics.OpenGL.PixelType.HalfFloat;
                    break;                
                default:
                    throw new NotSupportedException("(copy_to_opengl) Datatype not supported!");
            }
            return pixType;
        }

        
    }
}
