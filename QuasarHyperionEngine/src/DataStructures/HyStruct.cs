/*
 * Implements a reference-counted structured object whose data can live in managed memory and on
 * compute devices, with the per-device copies kept in step. The constructor wraps the managed
 * instance itself as slot 0 of a MemoryResource, AcquireDeviceResourcesForDevice allocates the
 * other slots, and TransferTo moves data by marshalling it through a temporary byte buffer; a move
 * from one device to another goes through managed memory first. Once the object is pinned and its
 * type requires marshalling, a shadow HyGraph answers transfer, dirty, up-to-date and pin queries
 * in its place. Fields that hold matrices, strings, pointed-to structs or lambda closures are
 * tracked as links with internal reference counts. SetFieldValue keeps those counts in step, and
 * Dispose releases the chain of links through a queue rather than by recursion.
 */
#define HYPERION_LOG

using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataLayouts;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.Devices.Managed;
using Quasar.Profiler;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.HyperionEngine.DataStructures
{
    /// <summary>
    /// Each instance owns one MemoryResource. Its slots are indexed by memory-manager index, and
    /// slot 0 holds the managed copy. Field values are read and written through TypedFieldInfo
    /// get/set. The device byte layouts come from the per-device layouts stored in the type's
    /// layoutData.
    /// </summary>
    public class HyStruct: QTypedObject, IRefCountable, IDisposable, IPinnableObject, IPinnable
    {
        // Ref counting for memory management
        [NonSerialized]
        int ref_count;
        /// <summary>
        /// Counts only the references taken through Addref and Release. It is exposed through
        /// ExternalRefCount and DebugInfoToString, and it never triggers disposal by itself.
        /// </summary>
        [NonSerialized]
        int ext_ref_count;

        // Shadow Graph
        [NonSerialized]
        HyGraph _graph;

        /// <summary>
        /// Holds per-slot state: entitySize, ptr, isAllocated, isUp2date and isDirty. The slot
        /// index is the integer cast of a DeviceMemoryPool, or the memory-manager index.
        /// </summary>
        [NonSerialized]
        readonly MemoryResource resource;

        // Object state
        [NonSerialized]
        bool isDisposed, isInDispose;

        // Profiling
        [NonSerialized]
        readonly int oid;

        //
        // Constructors
        //

        public HyStruct()
        {
            // Slot 0 is the managed instance itself, so it is wrapped rather than copied. It is
            // marked both allocated and up to date, because the object's fields already are the
            // data; a freshly created object therefore needs no transfer on the first BeginRead.
            ComputationEngine engine = ComputationEngine.Current as ComputationEngine;
            resource = new MemoryResource(engine);
            resource.data[0].entitySize = TypeInfo.GetTypedObjectInfo().marshalledSize;
            resource.data[0].ptr = engine.ManagedMemoryMgr.Wrap(this, this);
            resource.data[0].isAllocated = true;
            resource.data[0].isUp2date = true;

            // Profiling
            oid = engine.CreateOid();
            // The Lazy wrapper postpones building the message text until the logger actually reads
            // the value.
            ComputationEngine.Log(LogMsg.Object, new Lazy<string>(() => $"oid {oid}: created object (type '{TypeInfo}')"));
        }

        // Ref counting for memory management

        //----------------------------------------------------------------------------
        public void Addref()
        {
            // External references bump both counters, while links between objects bump only
            // ref_count through InternalAddref. For example, with one external reference and one
            // incoming link, the counts are (int 2, ext 1).
            ref_count++;
            ext_ref_count++;
            ComputationEngine.Log(LogMsg.Object, "oid {0}: increased reference count to (int: {1}, ext: {2})", oid, ref_count, ext_ref_count);

            // A shadow graph keeps its own count, so each external reference is mirrored there
            // while a graph exists.
            if (_graph != null)
                _graph.Addref();
        }

        //----------------------------------------------------------------------------
        public void Release()
        {
            // The log shows the values after the decrement, which happens on the next lines.
            ComputationEngine.Log(LogMsg.Object, "oid {0}: decreased reference count to (int: {1}, ext: {2})", oid, ref_count - 1, ext_ref_count - 1);

            ext_ref_count--;
            // When the total reaches zero the object is disposed as an external disposal, which
            // also releases everything it links to. The graph release below still runs after that
            // disposal, because _graph is not cleared by Dispose.
            if (--ref_count == 0)
                Dispose();

            if (_graph != null)
                _graph.Release();
        }

        //
        // IPinnableObject Implementation
        //

        #region IPinnableObject
        public IObjectGraph Graph
        {
            get { return _graph; }
            // The setter casts, so an IObjectGraph that is not a HyGraph raises
            // InvalidCastException. A null value simply detaches the graph.
            set { _graph = (HyGraph)value; }
        }

        //----------------------------------------------------------------------------
        internal static ComplexDataLayout BuildStructLayout(ComputationEngine engine, TypedObjectInfo typeClass)
        {
            // Builds one layout entry per field, in the order the type's fields dictionary yields
            // them. Inline structs embed their own layout; small fixed-size matrices are stored
            // inline; larger or variable-size matrices and strings use a size_vec entry sized by
            // max_dims; everything else maps through Utils.GetInternalDataType.
            ComplexDataLayout objectLayout = new ComplexDataLayout();        // global object layout

            // iterate over the records of the object class in the order of their declaration
            foreach (TypedFieldInfo field in typeClass.fields.Values)
            {
                // A non-pointer typed object is an inline struct, so its whole nested layout is
                // embedded rather than referenced.
                if (field.type.typeSpec == QValue.Types.QVT_TYPEDOBJECT && !field.type.IsPointer)
                {
                    // Struct type
                    DataLayout structLayout = ((FormattedLayoutPerDevice)field.type.GetTypedObjectInfo().layoutData).layoutSpecification;
                    objectLayout.Add(MatrixElemTypeId.TypedObject, structLayout);

                    continue;       // done with inline structures
                }
                // Per-element record
                if (field.type.typeSpec != QValue.Types.QVT_VOID)
                {
                    int[] sz = field.type.InferMatrixSize();
                    // Inline storage applies only when the size is known and has at most 64
                    // elements. For example, a 4x4 matrix (16 elements) is stored inline, while a
                    // 10x10 matrix (100 elements) or one of unknown size falls through to the
                    // size_vec scheme below.
                    if (sz != null && sz.Prod() <= 64)
                    {
                        // Fixed size matrices - stored inline
                        switch (field.type.typeSpec)
                        {
                            case QValue.Types.QVT_MATRIX:
                                // Integer matrices use IVecX; all others use the engine's vector
                                // element type. The element count is the product of the
                                // dimensions, so [3 x 1] gives 3.
                                objectLayout.Add(field.type.IsIntegerMatrixType ? MatrixElemTypeId.IVecX : engine.TypeEnvironment.VectorMatrixElemTypeId, sz.Prod());
                                continue;

                            case QValue.Types.QVT_COMPLEXMATRIX:
                                objectLayout.Add(engine.TypeEnvironment.ComplexVectorMatrixElemTypeId, sz.Prod());
                                continue;
                        }
                        // Non-matrix types of fixed size also not supported, fallback to the size_vec scheme
                    }

                    // Variable size matrices and string types in size_vec scheme
                    switch (field.type.typeSpec)
                    {
                        // Strings always take this path because the inline switch above handles
                        // only matrix kinds. The entry is parameterised by max_dims, which is the
                        // number of dimension words stored after the pointer.
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_STRING:
                            objectLayout.Add(MatrixElemTypeId.Matrix, field.type.max_dims);
                            continue;

                        case QValue.Types.QVT_COMPLEXMATRIX:
                            objectLayout.Add(MatrixElemTypeId.ComplexMatrix, field.type.max_dims);
                            continue;
                    }
                }

                // Scalars, pointers, lambdas and void fields reach this point. Void fields skip
                // the typeSpec block above entirely.
                objectLayout.Add(Utils.GetInternalDataType(field.type, engine.TypeEnvironment));
            }

            return objectLayout;
        }

        //----------------------------------------------------------------------------
        public override string DebugInfoToString(bool decRef)
        {
            // When decRef is true, the external count is shown as if one reference had already
            // been dropped. The memory part describes the graph when one exists, and the resource
            // otherwise.
            return string.Format("ref count: {0}, ext ref count: {1}, mem: {2}",
                    ref_count, decRef ? ext_ref_count - 1 : ext_ref_count,
                    _graph != null ? _graph.ToString() : resource.ToString());
        }

        public void AcquireDeviceResources(DeviceMemoryPool target)
        {
            // Delegates to the resource, which decides per slot what to allocate for the requested
            // target.
            resource.Acquire(target, this);
        }

        //----------------------------------------------------------------------------
        public void AcquireDeviceResourcesForDevice(ComputationEngine engine, IComputationDevice device, int index)
        {
            // The index is a memory-manager index, while layouts are indexed by device context id,
            // so both appear below. For the managed device the instance is only re-wrapped, and no
            // buffer is allocated.
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            int profilingId = 0;

            IMemoryMgr memMgr = engine.MemoryMgrs[index];
            if (device == engine.ManagedDevice)
            {
                resource.data[index].entitySize = type.marshalledSize;
                resource.data[index].ptr = ((ManagedMemoryMgr)memMgr).Wrap(this, this);
                resource.data[index].isAllocated = true;
                return;
            }

            // Types flagged NoMarshalling get no device allocation, so the slot stays unallocated.
            // MarshalObj refuses such types as well.
            if (type.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.NoMarshalling))
                return;

            // profilingId stays 0 when no profiler is attached.
            if (engine.profiler != null) engine.profiler.GpuProfilingStart(out profilingId);

            // Get the layout for an object of this struct type
            FormattedLayoutPerDevice layoutData = (FormattedLayoutPerDevice)type.layoutData;
            // The device context id selects this device's formatted layout. Its size is the number
            // of bytes for one object on that device.
            int deviceId = device.DeviceContext.deviceId;
            resource.data[index].entitySize = layoutData.layouts[deviceId].size;

            // Allocates exactly one typed-object entity of the device layout size, with dimensions
            // {1}.
            resource.data[index].ptr = memMgr.Allocate(MatrixElemTypeId.TypedObject, type.GetRawType(engine.TypeEnvironment), layoutData.layouts[deviceId].size,
                    1, new[] { 1 }, AllocationFlags.None, this);
            resource.data[index].isAllocated = true;
            // Only device-pool memory is registered. The object store maps the raw device address
            // back to this object, so a pointer found in device data can be resolved to its owner.
            if (device.DeviceContext.ObjectStore != null && memMgr.Pool == MemoryPool.Device)
                device.DeviceContext.ObjectStore.Add(device.UnifiedPointerToRaw(resource.data[index].ptr), this);

            if (engine.profiler != null)
            {
                // The profiler takes a plain address, so the unified pointer is translated first.
                IntPtr ptr = UnifiedPtrTranslation.Current.Translate(resource.data[index].ptr);
                if (device is ManagedDevice)
                    engine.profiler.CpuProfilingEndMemoryOperation(profilingId, CPUCommandTypes.MemoryMgr, layoutData.layouts[deviceId].size, ptr, "mem_free");
                else
                {
                    // The Hyperion profiler overload also takes a stream index of 0 and the device
                    // id minus one. A generic profiler gets the shorter call.
                    if (engine.profiler is IHyperionProfiler profiler)
                    {
                        profiler.GpuProfilingEndMemoryOperation(profilingId, GPUCommandTypes.MemoryMgr, DeviceStreamId.MemoryMgtStream, 0, device.DeviceContext.deviceId - 1,
                            layoutData.layouts[deviceId].size, ptr.ToInt64(), "mem_alloc",
                            new[] { new DependencyInfo(oid, ReadWriteModes.Read) });
                    }
                    else
                        engine.profiler.GpuProfilingEndMemoryOperation(profilingId, GPUCommandTypes.MemoryMgr, DeviceStreamId.MemoryMgtStream,
                            layoutData.layouts[deviceId].size, ptr.ToInt64(), "mem_alloc",
                            new[] { new DependencyInfo(oid, ReadWriteModes.Read) });
                }

            }
        }

        //----------------------------------------------------------------------------
        public void InitializeDeviceResourcesForDeviceFromPtr(ComputationEngine engine, IComputationDevice device, int index, UnifiedPtr ptr)
        {
            // Adopts an existing memory block at ptr as this object's copy in slot index, instead
            // of allocating one.
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            FormattedLayoutPerDevice layoutData = (FormattedLayoutPerDevice)type.layoutData;

            // Every slot, the managed one included, is invalidated. Afterwards only the adopted
            // block holds valid data.
            for (int i = 0; i < resource.data.Length; i++)
                resource.data[i].isUp2date = false;     // this struct has been created from an external raw pointer.

            resource.data[index].entitySize = layoutData.layouts[device.DeviceContext.deviceId].size;
            resource.data[index].ptr = ptr;
            resource.data[index].isAllocated = true;
            resource.data[index].isDirty = true;    // we need to set this value as it might not be flushed to the managed mem
            // With only this slot up to date and dirty, a later BeginRead sees a transfer is
            // needed and pulls the data into managed memory.
            resource.data[index].isUp2date = true;


            // Uses the same registration as AcquireDeviceResourcesForDevice, but the pool is taken
            // from the pointer's own allocator.
            if (device.DeviceContext.ObjectStore != null && ptr.allocator.Pool == MemoryPool.Device)
                device.DeviceContext.ObjectStore.Add(device.UnifiedPointerToRaw(ptr), this);
        }

        //----------------------------------------------------------------------------
        public void DisposeDeviceResources(DeviceMemoryPool target)
        {
            // Delegates to the resource, which frees the slots covered by target. Dispose passes
            // DeviceMemoryPool.All.
            resource.Dispose(this, target);
        }

        /// <summary>
        /// Registers read access with the current engine first. It then brings managed memory up to
        /// date before the caller reads fields.
        /// </summary>
        public override void BeginRead()
        {
            (ComputationEngine.Current as ComputationEngine).PinnableAccess(this, ReadWriteModes.Read);
            DeviceMemoryPool target = DeviceMemoryPool.Managed;
            if (IsTransferNeeded(target))
                TransferTo(target, null, false);
        }

        /// <summary>
        /// Pulls the data into managed memory first, so a write to one field does not discard newer
        /// device values of the other fields.
        /// </summary>
        public override void BeginWrite()
        {
            (ComputationEngine.Current as ComputationEngine).PinnableAccess(this, ReadWriteModes.Write);
            DeviceMemoryPool target = DeviceMemoryPool.Managed;
            if (IsTransferNeeded(target))
                TransferTo(target, null, false);
            // Marks the managed copy as modified. TransferTo clears the source slot's dirty flag
            // once that copy has been propagated.
            MarkDirty(target);
        }

        //----------------------------------------------------------------------------
        public void TransferTo(DeviceMemoryPool target, IExecutionStream stream, bool nocopy)
        {
            // Disposed objects keep no slots worth moving, and Dispose sets this flag before
            // releasing anything.
            if (isDisposed)
                return;

            // With a shadow graph, the graph moves this object together with its linked members
            // and returns here.
            if (_graph != null)
            {
                _graph.TransferTo(target, stream, nocopy);
                return;
            }

            IComputationDevice dstDevice = target.PrimaryDevice;
            MemoryPool dstPool = target.Pool;

            // Create local copies of the c# references
            MemoryResource.DeviceSpecificData[] resData = resource.data;
            ComputationEngine engine = resource.engine;
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();

            DeviceMemoryPool srcTarget;
            // Asks the resource which pool holds the data to copy from. Its integer cast is used
            // below as that slot's index.
            resource.GetDataOwner(engine, out srcTarget);
            IComputationDevice srcDevice = srcTarget.PrimaryDevice;
            MemoryPool srcPool = srcTarget.Pool;
            int srcDeviceIndex = (int)srcTarget;

            // Check for no-op
            if (srcDevice == dstDevice && srcPool == dstPool)
            {
                // The source and destination already coincide, so each target slot is up to date
                // exactly when it is allocated. For example, if the target spans slots 1..2 and
                // only slot 1 is allocated, slot 1 becomes true and slot 2 false. The
                // MemoryMgrs.Length bound caps id_last.
                for (int i = target.id_first; i <= target.id_last && i < engine.MemoryMgrs.Length; i++)
                    resData[i].isUp2date = resData[i].isAllocated;       // is there _any_ valid copy on a device
                return;
            }

            // Update 'dirty_flags' from 'lastDevice' to 'Device'. We need to update the 'dirty_flags' of the last device as its
            // managed data is used in the cross device copy in any case. However, we propagate the dirty status from a
            // gpu to the managed device only for the most recent device.
            resource.UpdateFlagsAfterTransfer(new DeviceMemoryPool(srcDevice, srcPool, srcDeviceIndex), target, false);

            // Transfer to neighboring host, if no direct neighbour available
            ManagedDevice managedDevice = engine.ManagedDevice;
            // There is no direct device-to-device path. The recursive call first brings the data
            // to managed memory, and srcDevice is then set to managed so the managed-source branch
            // below pushes it on. srcDeviceIndex keeps the original source slot, so that slot's
            // dirty flag is the one cleared at the end.
            if (dstDevice != managedDevice && srcDevice != managedDevice)
            {
                TransferTo(DeviceMemoryPool.GetManaged(managedDevice), null, nocopy);
                srcDevice = managedDevice;
                ComputationEngine.Log(LogMsg.MemTransfer, "HyStruct.TransferTo {0}-0 (to managed mem) ({1})", srcDeviceIndex, ComputationEngine.logTarget);
            }

            // filter data movements that would only replicate the data
            if (srcDevice == managedDevice)
            {
                // Copy each subdevice
                for (int i = target.id_first; i <= target.id_last && i < engine.MemoryMgrs.Length; i++)
                {
                    // Each slot in the target range may sit on a device with its own layout, so
                    // the layout is looked up per slot through that slot's primary device id.
                    FormattedLayoutPerDevice layoutData = (FormattedLayoutPerDevice)type.layoutData;
                    int deviceId = engine.MemoryMgrs[i].PrimaryDevice.DeviceContext.deviceId;
                    // A zero-size layout marks a slot with no real device. It is skipped entirely,
                    // so its flags are left unchanged.
                    if (layoutData.layouts[deviceId].size == 0)     // dummy device - matrix on secondary executer device not present
                    {
                        continue;
                    }
                    // Copy from managed memory - marshalling is required
                    ComputationEngine.Log(LogMsg.MemTransfer, "HyStruct.TransferTo {0}-{1} ({2})", srcDeviceIndex, i, ComputationEngine.logTarget);

                    // Create a temp buffer for marshalling
                    using (MemorySpan<byte> tempBuffer = new MemorySpan<byte>(new byte[layoutData.layouts[deviceId].size]))
                    {
                        // Marshals the managed fields into the temporary buffer using slot i's
                        // layout. Pointer fields become that device's addresses.
                        MarshalObj(this, type, i, tempBuffer, 0, stream);

                        // Transfer the marshalled data to the target device
                        UnifiedPtr unifiedPtr = engine.ManagedMemoryMgr.Wrap(tempBuffer.Array, this);
                        // A slot allocated on demand holds no data yet, so it is forced stale and
                        // receives the copy below.
                        if (!resData[i].isAllocated)
                        {
                            AcquireDeviceResourcesForDevice(engine, dstDevice, i);
                            resData[i].isUp2date = false;
                        }
                        // An already up-to-date slot skips the copy, although marshalling into the
                        // buffer has already been done.
                        if (!resData[i].isUp2date)
                        {
                            engine.CopyMemory(this, engine.ManagedDevice, unifiedPtr, dstDevice, resData[i].ptr, tempBuffer.Length, stream);
                        }
                    }
                    // Marks the slot as a valid copy whether it was just copied or already
                    // current.
                    resData[i].isUp2date = true;     // the target should be marked as up2date
                }
            } // managed source
            else if (dstDevice == managedDevice)
            {
                // Copy from a device to the host. We assume that the source device is the device with the most recent copy, i.e. the
                // one flagged with is_dirty.
                int device_id = srcDeviceIndex;
                // The buffer is sized from the managed device's layout, while UnmarshalObj reads
                // it with the source slot's layout.
                FormattedLayoutPerDevice layoutData = (FormattedLayoutPerDevice)type.layoutData;
                int deviceId = dstDevice.DeviceContext.deviceId;
                using (MemorySpan<byte> temp_buffer = new MemorySpan<byte>(new byte[layoutData.layouts[deviceId].size]))
                {
                    UnifiedPtr unifiedPtr = engine.ManagedMemoryMgr.Wrap(temp_buffer.Array, this);

                    // Copy data entities to a temp buffer
                    ComputationEngine.Log(LogMsg.MemTransfer, "HyStruct.TransferTo {0}-0 (to managed mem) ({1})", srcDeviceIndex, ComputationEngine.logTarget);
                    // Copies the raw device bytes into the managed temporary buffer before
                    // decoding them.
                    engine.CopyMemory(this, srcDevice, resData[device_id].ptr, managedDevice, unifiedPtr, temp_buffer.Length, null);

                    // Unmarshal and update the object in host memory
                    HashSet<IPinnableObject> createList = new HashSet<IPinnableObject>();
                    List<IPinnableObject> releaseList = new List<IPinnableObject>();
                    // Decodes the buffer back into managed field values. Pointer fields are
                    // resolved to objects, and objects created while resolving are collected in
                    // createList. Any entry left in releaseList makes the transfer throw
                    // NotImplementedException.
                    UnmarshalObj(this, type, device_id, temp_buffer, 0, stream, releaseList, createList);
                    if (releaseList.Count > 0)
                        throw new NotImplementedException();
                }
                // In this branch only the first slot of the target range is marked up to date.
                resData[target.id_first].isUp2date = true;
            }
            // The source copy has now been propagated, so it is no longer the only modified copy.
            // A negative index from the owner cast skips this step.
            if (srcDeviceIndex >= 0)
                resData[srcDeviceIndex].isDirty = false;
        }

        //----------------------------------------------------------------------------
        public bool IsDisposed => isDisposed;

        /// <summary>
        /// A graph answers for all of its members together; otherwise the resource compares the
        /// slot flags.
        /// </summary>
        public bool IsTransferNeeded(DeviceMemoryPool target)
        {
            return _graph != null ? _graph.IsTransferNeeded(target) : resource.IsTransferNeeded(target);
        }

        public UnifiedPtr GetUnifiedPointer(DeviceMemoryPool target)
        {
            // Reads this object's own slot even when a graph exists. The slot index is the integer
            // cast of target.
            return resource.GetRawPointer((int)target);
        }

        /// <summary>
        /// With a graph the whole group is marked; otherwise the resource marks the slot for
        /// target.
        /// </summary>
        public void MarkDirty(DeviceMemoryPool target)
        {
            if (_graph != null)
            {
                _graph.MarkDirty(target);
                return;
            }
            resource.MarkDirty(target, true);
        }

        /// <summary>
        /// The first pin of a type flagged RequiresMarshalling creates a shadow graph, which from
        /// then on owns pinning for this object. That path returns early and leaves any transfer to
        /// the graph. Other types just pin their own slot.
        /// </summary>
        void IPinnable.SetPinnedState(DeviceMemoryPool target, bool pinned, ReadWriteModes readWriteMode, IExecutionStream stream)
        {
            if (_graph != null)
            {
                _graph.SetPinnedState(target, pinned, readWriteMode, stream);
            }
            else
            {
                TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();

                // Create a shadow graph for this object if it contains links
                if (pinned && type.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.RequiresMarshalling))
                {
                    _graph = new HyGraph(this, target, stream);
                    _graph.SetPinnedState(target, pinned, readWriteMode, stream);
                    return;
                }

                resource.SetPinnedState((int)target, pinned);
            }

            // Pinning guarantees valid data on the target, unless the read/write mode asks for no
            // copy, which Pin.IsNoCopy decides.
            if (pinned && IsTransferNeeded(target))
                TransferTo(target, stream, Pin.IsNoCopy(readWriteMode));
        }

        /// <summary>
        /// Under a graph, the object counts as dirty if any member is dirty on that target.
        /// </summary>
        bool IPinnableObject.IsDirty(DeviceMemoryPool target)
        {
            if (_graph == null)
                return resource.data[(int)target].isDirty;
            else
                return _graph.IsAnyDirty(target);
        }

        /// <summary>
        /// Under a graph, the object counts as up to date only when no member is outdated.
        /// </summary>
        bool IPinnableObject.IsUptodate(DeviceMemoryPool target)
        {
            if (_graph == null)
                return resource.data[(int)target].isUp2date;
            else
                return !_graph.IsAnyOutdated(target);
        }

        /// <summary>
        /// Allocation is always reported from this object's own slot, even when a graph exists.
        /// </summary>
        bool IPinnable.IsAllocated(DeviceMemoryPool target)
        {
            return resource.data[(int)target].isAllocated;
        }

        bool IPinnable.IsPinned(DeviceMemoryPool target)
        {
            if (_graph == null)
                return resource.IsPinned((int)target);
            else
                return _graph.IsPinned(target);
        }

        bool IPinnable.IsPinned()
        {
            if (_graph == null)
                return resource.IsPinned();
            else
                return _graph.IsPinned();
        }

        #endregion

        public int ExternalRefCount => ext_ref_count;
        /// <summary>
        /// These are stored for the scheduler and for pin handling; nothing in this class reads
        /// them.
        /// </summary>
        uint IPinnable.SchedulingMask { get; set; }
        Pin IPinnable.Pin { get; set; }

        MemoryResource IPinnableObject.MemResource => resource;

        /// <summary>
        /// Returns the entity size recorded when the slot was allocated, wrapped or adopted.
        /// </summary>
        void IPinnable.QueryMarshalSize(int dstResId, out long numBytes)
        {
            numBytes = resource.data[dstResId].entitySize;
        }

        void IPinnable.MarshalToBuffer(int dstResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream)
        {
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            // Writes this object into a caller's buffer at offset, using the layout of the device
            // behind dstResId.
            MarshalObj(this, type, dstResId, buffer, offset, stream);
        }

        void IPinnable.UnmarshalFromBuffer(int srcResId, MemorySpan<byte> buffer, long offset,
            IExecutionStream stream, HashSet<IPinnableObject> createList, List<IPinnableObject> releaseList)
        {
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            // The argument order differs between the two methods: this interface takes createList
            // before releaseList, while UnmarshalObj takes releaseList first.
            UnmarshalObj(this, type, srcResId, buffer, offset, stream, releaseList, createList);
        }

        #region IPinnableObject Helper functions

        /// <summary>
        /// Unknown names go to RaiseFieldUndefinedException before anything is touched. BeginWrite
        /// then pulls current data into managed memory and marks it dirty, so device copies are
        /// refreshed on the next transfer. No release list is passed to SetFieldValue.
        /// </summary>
        public override void SetValue(IComputationEngine ce, String name, QValue value)
        {
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            TypedFieldInfo field;
            if (!type.fields.TryGetValue(name, out field))
                RaiseFieldUndefinedException(name);

            BeginWrite();
            SetFieldValue(field, (ComputationEngine)ce, value, null);
        }

        /// <summary>
        /// A public Dispose counts as external, so it also walks and releases the objects linked
        /// from here.
        /// </summary>
        public void Dispose()
        {
            (this as IPinnableObject).Dispose(isExternal: true);
        }

        //----------------------------------------------------------------------------
        int IPinnable.GetOid()
        {
            return oid;
        }

        /// <summary>
        /// Drops one internal reference and leaves the external count unchanged. It returns true at
        /// zero without disposing; the caller decides, for example by queuing the object or by
        /// disposing it directly.
        /// </summary>
        bool IPinnableObject.InternalReleaseRef()
        {
            ComputationEngine.Log(LogMsg.Object, "oid {0}: decreased int_refcount to (int: {1}, ext: {2})", oid, ref_count - 1, ext_ref_count);
            return --ref_count == 0;
        }

        /// <summary>
        /// Used when another object links to this one, so only the total count grows.
        /// </summary>
        void IPinnableObject.InternalAddref()
        {
            ref_count++;
            ComputationEngine.Log(LogMsg.Object, "oid {0}: increased int_refcount to (int: {1}, ext: {2})", oid, ref_count, ext_ref_count);
        }

        /// <summary>
        /// Drops the references this object holds on its linked objects. Any object whose count
        /// hits zero is queued, and Dispose's loop then disposes it and processes its own links, so
        /// long chains are handled without recursion.
        /// </summary>
        void IPinnableObject.InternalReleaseRefs(Queue<IPinnableObject> releaseList)
        {
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            ComputationEngine engine = resource.engine;

            foreach (TypedFieldInfo field in type.fields.Values)
            {
                switch (field.type.typeSpec)
                {
                    // Scalars hold no reference to anything.
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        continue;
                }

                QValue value = field.get(engine, this);
                IPinnableObject obj;
                switch (value.type)
                {
                    // Strings and variable-size matrices are separate ref-counted objects and are
                    // released through the queue. Fixed-size matrices go to CoreLibrary.Release
                    // instead. Because && binds tighter than ||, strings always take the first
                    // branch.
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_STRING:
                        //Release different with fixed size members
                        if (field.type.typeLength == null && field.type.fixedMatrixSize == null || value.type == QValue.Types.QVT_STRING)
                        {
                            obj = (IPinnableObject)value.value;
                            if (obj != null && obj.InternalReleaseRef())
                                releaseList.Enqueue(obj);
                        }
                        else
                        {
                            CoreLibrary.Release(value);
                        }
                        break;

                    case QValue.Types.QVT_TYPEDOBJECT:
                        // Inline structs are part of this object, so only pointer fields hold a
                        // reference to drop.
                        if (field.type.IsPointer)
                        {
                            value = field.get(engine, this);
                            if (value.value != null)
                            {
                                obj = (IPinnableObject)value.value;
                                if (obj.InternalReleaseRef())
                                    releaseList.Enqueue(obj);
                            }
                        }
                        break;

                    // A lambda owns one internal reference on its closure and one count on itself,
                    // and both are released here.
                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        if (value.value != null)
                        {
                            QLambdaExpression qle = (QLambdaExpression)value;
                            IPinnableObject closure = (IPinnableObject)qle.closure;
                            if (closure != null && closure.InternalReleaseRef())
                                releaseList.Enqueue(closure);
                            qle.Release();
                        }
                        break;

                    // Untyped objects are disposed directly, without any count check.
                    case QValue.Types.QVT_UNTYPEDOBJECT:
                        value.Dispose();
                        break;
                }
            }
        }

        /// <summary>
        /// Runs after an object has been built from raw memory. It re-establishes internal
        /// references on the linked objects, skipping scalars, fixed-size matrices and inline
        /// structs. Strings, lambdas and other kinds fall through to the value check.
        /// </summary>
        public override void OnCreatedFromRaw()
        {
            TypedObjectInfo type = TypeInfo.GetTypedObjectInfo();
            ComputationEngine engine = resource.engine;

            foreach (TypedFieldInfo field in type.fields.Values)
            {
                switch (field.type.typeSpec)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        continue;

                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        if (field.type.typeLength != null || field.type.fixedMatrixSize != null)
                        {
                            continue;
                        }
                        break;
                    case QValue.Types.QVT_TYPEDOBJECT:
                        if (!field.type.IsPointer)
                        {
                            continue;
                        }
                        break;
                }

                QValue value;
                IPinnableObject obj;
                value = field.get(engine, this);
                if (value.value != null)
                {
                    switch (value.type)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_STRING:
                        case QValue.Types.QVT_TYPEDOBJECT:
                            obj = (IPinnableObject)value.value;
                            // InternalAddref comes first so the following Release cannot bring the
                            // count to zero. For a HyStruct target, ref_count ends unchanged and
                            // ext_ref_count drops by one, so an external reference is turned into
                            // an internal link.
                            obj.InternalAddref();
                            obj.Release();
                            break;
                        case QValue.Types.QVT_LAMBDAEXPRESSION:
                            QLambdaExpression qle = (QLambdaExpression)value;
                            obj = (IPinnableObject)qle.closure;
                            // A closure gains only an internal reference; the lambda's own count
                            // is left as is.
                            if (obj != null)
                                obj.InternalAddref();
                            break;
                    }
                }
            }
        }

        //----------------------------------------------------------------------------
        IEnumerable<IPinnableObject> IPinnableObject.EnumLinkedObjects()
        {
            // Yields the same set of linked objects that InternalReleaseRefs releases. Because
            // this is a lazy iterator, the fields are read only as the caller enumerates.
            TypedObjectInfo classDef = TypeInfo.GetTypedObjectInfo();
            ComputationEngine ce = resource.engine;

            foreach (TypedFieldInfo field in classDef.fields.Values)
            {
                switch (field.type.typeSpec)
                {
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_STRING:
                        //Check if the member has fixed size, because then its elements are not to be released.
                        if (field.type.typeLength == null && field.type.fixedMatrixSize == null || field.type.typeSpec == QValue.Types.QVT_STRING)
                        {
                            QValue value = field.get(ce, this);
                            if (value.value != null)
                            {
                                yield return (IPinnableObject)(value.value);
                            }
                        }
                        break;

                    case QValue.Types.QVT_TYPEDOBJECT:
                        if (field.type.IsPointer)
                        {
                            QValue value = field.get(ce, this);
                            if (value.value != null)
                            {
                                yield return (IPinnableObject)(value.value);
                            }
                        }
                        break;

                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        {
                            QValue value = field.get(ce, this);
                            if (value.value != null)
                            {
                                IPinnableObject childObj = (IPinnableObject)((QLambdaExpression)value).closure;
                                if (childObj != null)
                                {
                                    yield return childObj;
                                }
                            }
                        }
                        break;
                }
            }
        }

        //----------------------------------------------------------------------------
        void IPinnableObject.Dispose(bool isExternal)
        {
            // Release chains can lead back to this object through cycles, so both a finished and
            // an in-progress disposal return at once.
            if (isDisposed || isInDispose)
                return;     // Already (being) disposed - Do nothing.

            // Profiling
            ComputationEngine.Log(LogMsg.Object, "oid {0}: dispose object {1}", oid, TypeInfo.ToString());

            isInDispose = true;

            // The flag is set before anything is released, so TransferTo becomes a no-op and links
            // that lead back here stop at the guard above.
            isDisposed = true;
            DeviceMemoryPool target_onDispose = DeviceMemoryPool.All;
            // Frees every device slot, managed and device alike.
            DisposeDeviceResources(target_onDispose);

            // Dispose referenced object if the dispose call is an external one
            if (isExternal)
            {
                // Release all linked objects (which possibly are to be released)
                Queue<IPinnableObject> releaseList = new Queue<IPinnableObject>();
                // This object is queued first, so its own links are released next. Each dequeued
                // object is disposed with isExternal false, which does not start a nested loop.
                // For example, when A holds the only link to B, disposing A queues B (ref 1 to 0),
                // and B's own links are then handled in the same loop.
                releaseList.Enqueue(this);
                while (releaseList.Count > 0)
                {
                    IPinnableObject obj = releaseList.Dequeue();
                    obj.InternalReleaseRefs(releaseList);
                    obj.Dispose(isExternal: false);
                }
            }

            // The object leaves its shadow graph last, after its links have been released.
            if (_graph != null)
                _graph.RemoveMember(this);

            isInDispose = false;
        }
        #endregion

        //
        // Marshalling functions
        //

        #region Marshalling
        //----------------------------------------------------------------------------
        public static long MarshalObj(HyStruct obj, TypedObjectInfo type, int dstDeviceIndex,
            MemorySpan<byte> dst, long offset, IExecutionStream stream)
        {
            // Serialises obj into dst at offset, using the layout of the device behind
            // dstDeviceIndex. It returns the number of bytes the object occupies.
            ComputationEngine engine = obj.resource.engine;
            FormattedLayoutPerDevice layoutData = (FormattedLayoutPerDevice)type.layoutData;
            int deviceId = engine.MemoryMgrs[dstDeviceIndex].PrimaryDevice.DeviceContext.deviceId;
            FormattedLayout layout = layoutData.layouts[deviceId];

            IComputationDevice dstDevice = engine.MemoryMgrs[dstDeviceIndex].PrimaryDevice;

            // These types cannot be turned into a device layout, so marshalling fails immediately
            // with NotSupportedException.
            if (type.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.NoMarshalling))
            {
                throw new NotSupportedException("This object does not support marshalling! This is most likely because one of its members has an unspecified type!");
            }

            long size;

            // In the blittable case, base-class data goes first and the raw struct is block-copied
            // after it. For example, with a layout size of 24 and a base part of 8, the base
            // writes 8 bytes at offset, the raw struct goes at offset+8 with sz=16, and the method
            // returns 24.
            if (layoutData.IsBlittable(0, dstDeviceIndex))
            {
                long sz = layout.size;
                long pos = offset;

                if (type.BaseClass != null)
                {
                    long baseSize = MarshalObj(obj, type.BaseClass, dstDeviceIndex, dst, offset, stream);
                    offset += baseSize;
                    sz -= baseSize;
                }

                dst.BlockCopyFromStructure(type.getRaw(obj), offset);
                offset += sz;

                size = offset - pos;
            }
            else
            {
                // In the non-blittable case each field is written at its own offset from the
                // device layout, so any gaps keep whatever the buffer already held.
                long pos = offset;

                // Iterate over the fields
                int i = 0;
                foreach (TypedFieldInfo field in type.fields.Values)
                {
                    // The layout's offset table is indexed by field position, so i must advance in
                    // the same order as type.fields.
                    QValue value = field.get(engine, obj);

                    // Set start pos to the calculated field offset
                    offset = pos + layout.offsetSize[i++].offset;

                    // Write field to buffer
                    switch (field.type.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                            // An explicit precision flag wins; otherwise the engine's FltType
                            // decides, and any type that is neither float nor double is written as
                            // a 2-byte half.
                            if (!field.type.flags.HasFlag(QTypeInfo.Flags.Integer))
                            {
                                if (field.type.flags.HasFlag(QTypeInfo.Flags.Float_Single))
                                    dst.WriteSingle(offset, (float)value.ToDouble());
                                else if (field.type.flags.HasFlag(QTypeInfo.Flags.Float_Double))
                                    dst.WriteDouble(offset, value.ToDouble());
                                else if (field.type.flags.HasFlag(QTypeInfo.Flags.Float_Half))
                                    dst.WriteUInt16(offset, ((HalfFloat)value).UShortValue);
                                else
                                {
                                    if (engine.FltType == typeof(float))
                                        dst.WriteSingle(offset, (float)value.ToDouble());
                                    else if (engine.FltType == typeof(double))
                                        dst.WriteDouble(offset, value.ToDouble());
                                    else
                                        dst.WriteUInt16(offset, ((HalfFloat)value).UShortValue);
                                }
                            }
                            else    // Integral types
                            {
                                // The precision bits select the width. int32 and the default
                                // precision both write 4 bytes. Convert.To* throws
                                // OverflowException for out-of-range values, while the 8-bit cases
                                // cast the result of ToInt.
                                switch (field.type.flags & QTypeInfo.Flags.Integer_PrecisionMask)
                                {
                                    case QTypeInfo.Flags.Integer_int8:
                                        dst.WriteInt8(offset, (sbyte)value.ToInt());
                                        break;
                                    case QTypeInfo.Flags.Integer_int16:
                                        dst.WriteInt16(offset, Convert.ToInt16(value.value));
                                        break;
                                    case QTypeInfo.Flags.Integer_int64:
                                        dst.WriteInt64(offset, Convert.ToInt64(value.value));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint32:
                                        dst.WriteUInt32(offset, Convert.ToUInt32(value.value));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint8:
                                        dst.WriteUInt8(offset, (byte)value.ToInt());
                                        break;
                                    case QTypeInfo.Flags.Integer_uint16:
                                        dst.WriteUInt16(offset, Convert.ToUInt16(value.value));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint64:
                                        dst.WriteUInt64(offset, Convert.ToUInt64(value.value));
                                        break;
                                    case QTypeInfo.Flags.Integer_int32:
                                    case QTypeInfo.Flags.Integer_DefaultPrecision:
                                        dst.WriteInt32(offset, value.ToInt());
                                        break;
                                    default:
                                        throw new NotImplementedException();
                                }
                            }
                            break;

                        case QValue.Types.QVT_COMPLEXSCALAR:
                            // An FltComplex engine writes two 4-byte floats (8 bytes), and a
                            // Complex engine writes two 8-byte doubles (16 bytes). Any other
                            // complex type writes nothing.
                            if (engine.ComplexFltType == typeof(FltComplex))
                            {
                                // 64-bit scalars
                                FltComplex fltValue = (FltComplex)(Complex)value.value;
                                dst.WriteSingle(offset, fltValue.re);
                                dst.WriteSingle(offset + 4, fltValue.im);
                            }
                            else if (engine.ComplexFltType == typeof(Complex))
                            {
                                // 128-bit scalars
                                Complex c = (Complex)value.value;
                                dst.WriteDouble(offset, c.re);
                                dst.WriteDouble(offset + 8, c.im);
                            }
                            break;

                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_STRING:
                            {
                                HyMatrix matrix = (HyMatrix)value.value;
                                // TransferTo passes a freshly allocated buffer, so the field's
                                // bytes are zero in that path.
                                if (matrix == null)
                                {
                                    // Leave a zeroed out placeholder in the structure.
                                }
                                else if ((field.type.typeLength != null || field.type.fixedMatrixSize != null) && field.type.typeSpec != QValue.Types.QVT_STRING)
                                {
                                    // Flatten fixed size matrices ([15 x 1] vector) directly into the structure
                                    if (field.type.IsIntegerMatrixType ||
                                        !field.type.flags.HasFlag(QTypeInfo.Flags.Integer))
                                    {
                                        // Single, double and half elements are converted to int by
                                        // truncation toward zero: 2.9 becomes 2 and -2.9 becomes
                                        // -2. Any other element type is copied as it is.
                                        Array rawInt;
                                        if (matrix.elemTypeId == MatrixElemTypeId.Single)
                                        {
                                            float[] rawFlt = (float[])(matrix.raw);
                                            rawInt = new int[rawFlt.Length];
                                            for (int j = 0; j < rawFlt.Length; j++)
                                                ((int[])rawInt)[j] = (int)rawFlt[j];
                                        }
                                        else if (matrix.elemTypeId == MatrixElemTypeId.Double)
                                        {
                                            double[] rawFlt = (double[])(matrix.raw);
                                            rawInt = new int[rawFlt.Length];
                                            for (int j = 0; j < rawFlt.Length; j++)
                                                ((int[])rawInt)[j] = (int)rawFlt[j];
                                        }
                                        else if (matrix.elemTypeId == MatrixElemTypeId.Half)
                                        {
                                            HalfFloat[] rawFlt = (HalfFloat[])(matrix.raw);
                                            rawInt = new int[rawFlt.Length];
                                            for (int j = 0; j < rawFlt.Length; j++)
                                                ((int[])rawInt)[j] = (int)rawFlt[j].ToSingle(null);
                                        }
                                        else
                                            rawInt = matrix.raw;

                                        // The element count comes from typeLength; when typeLength
                                        // is null, the count passed is 0.
                                        dst.BlockCopyFromArray(rawInt, 0, offset, field.type.typeLength ?? 0);
                                    }
                                    else
                                        dst.BlockCopyFromArray(matrix.raw, 0, offset, field.type.typeLength ?? 0);
                                }
                                else
                                {
                                    // Variable size matrix - write dimension pointer
                                    byte[] ptr = dstDevice.MarshalPointer((Matrix)matrix);
                                    // In the size_vec form, the device pointer comes first and the
                                    // dimensions follow it. With an 8-byte pointer and max_dims 3,
                                    // dim1, dim2 and dim3 land at offset+8, +12 and +16; with
                                    // max_dims 1, the element count goes at offset+8 instead.
                                    dst.BlockCopyFromArray(ptr, 0, offset, ptr.Length);
                                    offset += ptr.Length;

                                    // Matrix addressed by a device pointer - flatten to 'size_vec' type
                                    if (field.type.max_dims == 1)
                                    {
                                        dst.WriteInt32(offset, matrix.numel.LongToInt());
                                    }
                                    else
                                    {
                                        dst.WriteInt32(offset, matrix.dim1);
                                        if (field.type.max_dims > 1) dst.WriteInt32(offset + 4, matrix.dim2);
                                        if (field.type.max_dims > 2) dst.WriteInt32(offset + 8, matrix.dim3);
                                    }
                                }
                            }
                            break;

                        case QValue.Types.QVT_COMPLEXMATRIX:
                            {
                                // Complex matrices follow the same fixed-size or size_vec split as
                                // real matrices, without any integer conversion.
                                ComplexMatrix matrix = (ComplexMatrix)value.value;
                                if (matrix == null)
                                {
                                    // Leave a zeroed out placeholder in the structure.
                                }
                                else if (field.type.typeLength != null || field.type.fixedMatrixSize != null)
                                {
                                    // Flatten fixed size matrices ([15 x 1] vector) directly into the structure
                                    dst.BlockCopyFromArray(matrix.raw, 0, offset, field.type.typeLength ?? 0);
                                }
                                else
                                {
                                    // Variable size matrix - write dimension pointer
                                    byte[] ptr = dstDevice.MarshalPointer(value);
                                    dst.BlockCopyFromArray(ptr, 0, offset, ptr.Length);
                                    offset += ptr.Length;

                                    // Matrix addressed by a device pointer - flatten to 'complex_size_vec' type
                                    if (field.type.max_dims == 1)
                                    {
                                        dst.WriteInt32(offset, matrix.numel.LongToInt());
                                    }
                                    else
                                    {
                                        dst.WriteInt32(offset, matrix.dim1);
                                        if (field.type.max_dims > 1) dst.WriteInt32(offset + 4, matrix.dim2);
                                        if (field.type.max_dims > 2) dst.WriteInt32(offset + 8, matrix.dim3);
                                    }
                                }
                            }
                            break;

                        case QValue.Types.QVT_TYPEDOBJECT:
                            // A pointer field stores the referenced struct's device address. An
                            // inline struct is marshalled recursively at the field's offset, using
                            // the nested type's layout.
                            if (field.type.IsPointer)
                            {
                                HyStruct subObj = (HyStruct)value.value;
                                byte[] ptr = dstDevice.MarshalPointer(subObj);
                                dst.BlockCopyFromArray(ptr, 0, offset, ptr.Length);
                            }
                            else
                            {
                                HyStruct subObj = (HyStruct)value.value;
                                MarshalObj(subObj, field.type.typedObjectDef, dstDeviceIndex, dst, offset, stream);
                            }

                            break;

                        case QValue.Types.QVT_LAMBDAEXPRESSION:
                            QLambdaExpression qle = (QLambdaExpression)value.value;
                            // Only device functions can be referenced from device data. A lambda
                            // field holds two pointers: the function first, then the closure at
                            // the field offset plus the pointer length.
                            if (qle != null && qle.functionDescriptor.functionType != FunctionTypes.DeviceFunction)
                                throw new NotSupportedException($"Field '{field.name}' in '{type.name}': should be a __device__ function!");

                            byte[] lambdaPtr = dstDevice.MarshalPointer(qle);
                            dst.BlockCopyFromArray(lambdaPtr, 0, offset, lambdaPtr.Length);
                            lambdaPtr = dstDevice.MarshalPointer(qle.closure);
                            dst.BlockCopyFromArray(lambdaPtr, 0, offset + lambdaPtr.Length, lambdaPtr.Length);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }

                // The non-blittable path reports the full layout size, whatever it actually wrote.
                size = layout.size;
            }

            return size;
        }

        //----------------------------------------------------------------------------
        public static long UnmarshalObj(HyStruct obj, TypedObjectInfo type, int srcDeviceIndex,
            MemorySpan<byte> src, long offset,
            IExecutionStream stream, List<IPinnableObject> releaseList, HashSet<IPinnableObject> createList)
        {
            // Mirrors MarshalObj. It reads obj's fields back from src, using the layout of the
            // device behind srcDeviceIndex.
            ComputationEngine engine = obj.resource.engine;
            FormattedLayoutPerDevice layoutData = (FormattedLayoutPerDevice)type.layoutData;
            int deviceId = engine.MemoryMgrs[srcDeviceIndex].PrimaryDevice.DeviceContext.deviceId;
            FormattedLayout layout = layoutData.layouts[deviceId];
            IComputationDevice srcDevice = engine.MemoryMgrs[srcDeviceIndex].PrimaryDevice;

            long size;

            // Check for blittable type
            if (layoutData.IsBlittable(srcDeviceIndex, 0))
            {
                long sz = layout.size;
                long pos = offset;

                if (type.BaseClass != null)
                {
                    long baseSize = UnmarshalObj(obj, type.BaseClass, srcDeviceIndex, src, offset, stream, releaseList, createList);
                    offset += baseSize;
                    sz -= baseSize;
                }

                // The raw struct is rebuilt from the bytes and assigned in one step. The size is
                // the base part plus the remaining sz, the same arithmetic MarshalObj uses.
                type.setRaw(obj, src.BlockCopyToStructure(type.rawType, offset));
                size = offset + sz - pos;
            }
            else
            {
                long pos = offset;

                foreach (TypedFieldInfo field in type.fields.Values)
                {
                    QValue.Types typeSpec = field.type.typeSpec;

                    // Fields are read at the field's own offset, not at the layout's offset table.
                    offset = pos + field.offset;

                    // Read field from buffer
                    switch (typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                            // Every integer is widened to double. Values above 2^53 therefore lose
                            // precision, so 2^53+1 reads back as 2^53.
                            if (field.type.flags.HasFlag(QTypeInfo.Flags.Integer))
                            {
                                // Integral types
                                switch (field.type.flags & QTypeInfo.Flags.Integer_PrecisionMask)
                                {
                                    case QTypeInfo.Flags.Integer_int8:
                                        field.set(engine, obj, new QValue((double)src.ReadInt8(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_int16:
                                        field.set(engine, obj, new QValue((double)src.ReadInt16(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_int64:
                                        field.set(engine, obj, new QValue((double)src.ReadInt64(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint32:
                                        field.set(engine, obj, new QValue((double)src.ReadUInt32(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint8:
                                        field.set(engine, obj, new QValue((double)src.ReadUInt8(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint16:
                                        field.set(engine, obj, new QValue((double)src.ReadUInt16(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_uint64:
                                        field.set(engine, obj, new QValue((double)src.ReadUInt64(offset)));
                                        break;
                                    case QTypeInfo.Flags.Integer_int32:
                                    case QTypeInfo.Flags.Integer_DefaultPrecision:
                                        field.set(engine, obj, new QValue((double)src.ReadInt32(offset)));
                                        break;
                                    default:
                                        throw new NotImplementedException();
                                }
                            }
                            else
                            {
                                if (field.type.flags.HasFlag(QTypeInfo.Flags.Float_Single))
                                    field.set(engine, obj, new QValue((double)src.ReadSingle(offset)));
                                else if (field.type.flags.HasFlag(QTypeInfo.Flags.Float_Double))
                                    field.set(engine, obj, new QValue(src.ReadDouble(offset)));
                                else if (field.type.flags.HasFlag(QTypeInfo.Flags.Float_Half))
                                    field.set(engine, obj, new QValue(HalfFloat.FromUShort(src.ReadUInt16(offset))));
                                else
                                {
                                    if (engine.FltType == typeof(float))
                                        field.set(engine, obj, new QValue((double)src.ReadSingle(offset)));
                                    else if (engine.FltType == typeof(double))
                                        field.set(engine, obj, new QValue(src.ReadDouble(offset)));
                                    else
                                        field.set(engine, obj, new QValue(HalfFloat.FromUShort(src.ReadUInt16(offset))));
                                }
                            }
                            break;

                        // FltComplex engines read two floats. Any other engine reads two doubles,
                        // at offset and offset+8.
                        case QValue.Types.QVT_COMPLEXSCALAR:
                            Complex comp;
                            if (engine.ComplexFltType == typeof(FltComplex))
                            {
                                // 64-bit complex scalar
                                float real = src.ReadSingle(offset);
                                float imag = src.ReadSingle(offset + 4);
                                comp = new Complex(real, imag);
                            }
                            else
                            {
                                // 128-bit complex scalar
                                double real = src.ReadDouble(offset);
                                double imag = src.ReadDouble(offset + 8);
                                comp = new Complex(real, imag);
                            }
                            field.set(engine, obj, new QValue(comp));
                            break;

                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_STRING:
                            if ((field.type.typeLength != null || field.type.fixedMatrixSize != null) && field.type.typeSpec != QValue.Types.QVT_STRING)
                            {
                                // Fixed-size integer vectors cannot be read back, and throw
                                // NotImplementedException.
                                if (field.type.IsIntegerMatrixType)
                                    throw new NotImplementedException("Unmarshalling of ivecX types not implemented yet.");

                                // Fixed size vector - Matrix value can be written directly into the existing matrix
                                Matrix m = (Matrix)field.get(engine, obj).value;
                                // The existing matrix object is reused. BeginWrite comes before
                                // copying into its raw array, and Release comes after it is
                                // assigned back to the field.
                                m.BeginWrite();
                                src.BlockCopyToArray(m.raw, 0, offset, field.type.typeLength ?? 0);
                                field.set(engine, obj, m);
                                m.Release();
                            }
                            else
                            {
                                // Write value according to type info
                                QValue value = srcDevice.UnmarshalPointer(src, offset, field.type, createList);
                                // The pointer is resolved to an object, or to null. SetFieldValue
                                // then relinks the field so the reference counts follow the new
                                // value.
                                obj.SetFieldValue(field, engine, value, releaseList);
                            }
                            break;

                        case QValue.Types.QVT_COMPLEXMATRIX:
                            if (field.type.typeLength != null || field.type.fixedMatrixSize != null)
                            {
                                // Fixed size vector - Matrix value can be writte directly into the existing matrix
                                ComplexMatrix m = (ComplexMatrix)field.get(engine, obj).value;
                                m.BeginWrite();
                                src.BlockCopyToArray(m.raw, 0, offset, field.type.typeLength ?? 0);
                                field.set(engine, obj, m);
                                m.Release();
                            }
                            else
                            {
                                // Write value according to type info
                                QValue value = srcDevice.UnmarshalPointer(src, offset, field.type, createList);
                                obj.SetFieldValue(field, engine, value, releaseList);
                            }
                            break;

                        case QValue.Types.QVT_TYPEDOBJECT:
                            if (field.type.IsPointer)
                            {
                                QValue value = srcDevice.UnmarshalPointer(src, offset, field.type, createList);
                                obj.SetFieldValue(field, engine, value, releaseList);
                            }
                            else
                            {
                                // inline structure
                                HyStruct subObj = (HyStruct)field.get(engine, obj).value;
                                // The inline struct is updated in place and then stored back into
                                // the field.
                                UnmarshalObj(subObj, field.type.GetTypedObjectInfo(), srcDeviceIndex, src, offset, stream, releaseList, createList);
                                field.set(engine, obj, subObj);
                            }
                            break;

                        case QValue.Types.QVT_LAMBDAEXPRESSION:
                            // Two pointers are read: the function at the field offset, and the
                            // closure at half the field size.
                            QValue value1 = srcDevice.UnmarshalPointer(src, offset, field.type, createList);
                            QValue value2 = srcDevice.UnmarshalPointer(src, offset + field.size / 2, new QTypeInfo(QValue.Types.QVT_TYPEDOBJECT), createList);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }

                size = layout.size;
            }

            return size;
        }
        #endregion

        /// <summary>
        /// Central field setter. It keeps the reference counts and graph links in step with the
        /// value being replaced. Fixed-size values are stored as local copies; reference-holding
        /// fields unlink the old object and link the new one; lambdas and untyped objects manage
        /// their own counts.
        /// </summary>
        private void SetFieldValue(TypedFieldInfo fieldInfo, ComputationEngine ce, QValue value, List<IPinnableObject> releaseList)
        {
            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_STRING:
                case QValue.Types.QVT_TYPEDOBJECT:
                    // Fixed-size non-string values live inside the struct, so they are stored
                    // directly with no linking.
                    if (fieldInfo.type.typeLength != null || fieldInfo.type.fixedMatrixSize != null)
                    {
                        if (value.type != QValue.Types.QVT_STRING)
                        {
                            fieldInfo.set(ce, this, value);
                            break;  //local copy is set.
                        }
                    }
                    // Only fields that reference separate objects unlink their old value. Storing
                    // the same object again exits early, before the old value is unlinked, so its
                    // count is never dropped to zero while it is being stored.
                    if (fieldInfo.type.IsPointer ||
                        fieldInfo.type.typeSpec == QValue.Types.QVT_MATRIX ||
                        fieldInfo.type.typeSpec == QValue.Types.QVT_COMPLEXMATRIX ||
                        fieldInfo.type.typeSpec == QValue.Types.QVT_STRING ||
                        fieldInfo.type.typeSpec == QValue.Types.QVT_VOID)
                    {
                        QValue oldValue = fieldInfo.get(ce, this);
                        if (oldValue.value == value.value)
                            break;

                        if (oldValue.value != null)
                        {
                            ComputationEngine.Log(LogMsg.Object, "oid {0} unlink_to oid={1}", oid, ((IPinnable)(IPinnableObject)oldValue.value).GetOid());

                            // A graph handles the unlink itself. Without one, the old object loses
                            // an internal reference and is disposed as an internal disposal when
                            // that was its last reference.
                            if (_graph != null)
                                _graph.UnlinkTo(this, (IPinnableObject)oldValue.value, null);
                            else if (((IPinnableObject)oldValue.value).InternalReleaseRef())
                                ((IPinnableObject)oldValue.value).Dispose(isExternal: false);
                        }
                    }

                    if (value.value != null)
                    {
                        ComputationEngine.Log(LogMsg.Object, "oid {0} link_to oid={1}", oid, ((IPinnable)(IPinnableObject)value.value).GetOid());

                        // The new object is linked before it is stored. Inline struct values also
                        // reach this point when they are not null.
                        this.LinkTo((IPinnableObject)value.value, null);
                    }

                    fieldInfo.set(ce, this, value);
                    break;

                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    // The old closure is unlinked and the old lambda released. The new closure is
                    // then linked and the new lambda addref'd, so the field owns exactly one count
                    // on each.
                    QLambdaExpression oldValueQle = (QLambdaExpression)fieldInfo.get(ce, this);
                    if (oldValueQle != null && oldValueQle.closure != null)
                    {
                        ComputationEngine.Log(LogMsg.Object, "oid {0} unlink_to oid={1} (lambda)", oid, ((IPinnable)(IPinnableObject)oldValueQle.closure).GetOid());

                        if (_graph != null)
                            _graph.UnlinkTo(this, (IPinnableObject)oldValueQle.closure, null);
                        else if (((IPinnableObject)oldValueQle.closure).InternalReleaseRef())
                            ((IPinnableObject)oldValueQle.closure).Dispose(isExternal: false);
                        oldValueQle.Release();
                    }
                    QLambdaExpression newValueQle = value.value as QLambdaExpression;
                    if (newValueQle != null && newValueQle.closure != null)
                    {
                        ComputationEngine.Log(LogMsg.Object, "oid {0} link_to oid={1} (lambda)", oid, ((IPinnable)(IPinnableObject)newValueQle.closure).GetOid());

                        this.LinkTo((IPinnableObject)newValueQle.closure, null);
                        newValueQle.Addref();
                    }
                    fieldInfo.set(ce, this, value);
                    break;

                case QValue.Types.QVT_UNTYPEDOBJECT:
                    // Untyped objects are counted through CoreLibrary. Assigning the same object
                    // again changes nothing.
                    QValue oldValueChannel = fieldInfo.get(ce, this);
                    if (oldValueChannel.value != value.value)
                    {
                        if (oldValueChannel.value != null)
                        {
                            CoreLibrary.Release(oldValueChannel);
                        }
                        fieldInfo.set(ce, this, value);
                        CoreLibrary.Addref(value);
                    }
                    break;

                default:
                    // Scalars and other plain values hold no references, so they are stored
                    // directly.
                    fieldInfo.set(ce, this, value);
                    break;
            }
        }
    }
}
