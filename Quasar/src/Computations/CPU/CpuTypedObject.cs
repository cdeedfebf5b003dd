/*
 * Keeps a typed object's fields in two places, as managed values and as a raw byte buffer that
 * native kernels read, and copies them between the two on demand using dirty flags. Objects that
 * are linked together share one Graph, so an access syncs every live member of that graph at once.
 * The graph's external reference count grows with the counts of the objects that join it. Reading
 * a pointer back from a buffer maps it to the object that already owns that memory through CpuPin,
 * or wraps unregistered dynamic kernel memory in a new object; writing turns each reference field
 * into raw pointer bytes. When an object's own count drops to zero it is disposed and releases the
 * references its pointer fields held, and when the graph's external count reaches zero, the
 * graph's collection pass disposes members that have no external references left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quasar.TypeSystem;
using Quasar.Computations.Math;
using System.Runtime.CompilerServices;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// A typed object living inside the Cpu compute engine.
    /// </summary>
    public class CpuTypedObject : QTypedObject, IRefCountable, IDisposable, IPinnableObject
    {
        /// <summary>
        /// Counts every reference, both external ones from Addref and internal ones from links and
        /// pins; reaching zero in Release, Unlink or InternalReleaseRef disposes the object.
        /// </summary>
        [NonSerialized]
        internal int ref_count;

        /// <summary>
        /// Counts only references taken through Addref; it is added to the graph's ext_ref_count
        /// when the object joins a graph, and a member at zero here is disposed by the graph's
        /// collection pass.
        /// </summary>
        [NonSerialized]
        private int ext_ref_count;

        /// <summary>
        /// Null until the object is linked or the graph property is first read; linked objects
        /// share one instance.
        /// </summary>
        [NonSerialized]
        protected Graph _graph;

        /// <summary>
        /// Buffer holding the marshalled fields; null until the first transfer to unmanaged memory
        /// or a pin, or set directly when the object is found in pool memory.
        /// </summary>
        [NonSerialized]
        protected ICpuUnsafeArray _unsafeArray;

        /// <summary>
        /// Bit set recording where the fields are valid and which copy is newer; the single value
        /// Disposed marks an object whose disposal has begun.
        /// </summary>
        [NonSerialized]
        public CpuMemFlags flags;

        /// <summary>
        /// Per-thread tally, raised by each constructor call and lowered once for each object
        /// dequeued during an external disposal on that thread.
        /// </summary>
        [ThreadStatic]
        internal static int total_count;

        /// <summary>
        /// Allocates a new object in the CPU compute engine.
        /// </summary>
        public CpuTypedObject()
        {
            // A new object's fields live only in managed memory, and no buffer exists yet.
            flags = CpuMemFlags.InManagedMemory;

            total_count++;
        }

        #region IRefCountable implementation

        public void Addref()
        {
            // The graph's count is raised in step, so the graph sees one more outside reference
            // reaching it.
            ref_count++;
            ext_ref_count++;

            if (_graph != null)
                _graph.Addref();
        }

        public void Release()
        {
            ref_count--;
            ext_ref_count--;

            if (_graph != null)
                _graph.Release();

            // An object still referenced internally survives, but if no external references reach
            // its graph any more, the collection pass disposes members whose own external count is
            // zero.
            if (ref_count == 0)
                Dispose();
            else if (graph != null && this.graph.ext_ref_count == 0)
                graph.GarbageCollection();
        }

        #endregion

        #region IPinnableObject

        void IPinnableObject.InternalAddRef()
        {
            // Pins take only an internal reference, which keeps the object alive without adding to
            // the graph's external count.
            ref_count++;
        }

        void IPinnableObject.InternalReleaseRef()
        {
            ref_count--;

            if (ref_count == 0)
                Dispose();
        }

        void IPinnableObject.IFoundYouInUnmanagedMemoryAt(IntPtr ptr)
        {
            // Adopts the foreign pointer as a buffer of marshalledSize bytes of pool memory;
            // marking unmanaged memory as dirty makes the next managed access unmarshal the fields
            // from it.
            this._unsafeArray = new DynKernelMemoryUnsafeArray(typeof(byte), ptr, TypeInfo.typedObjectDef.marshalledSize);
            this.flags = CpuMemFlags.InUnmanagedMemory | CpuMemFlags.DirtyInUnmanagedMem;
        }

        #endregion

        /// <summary>
        /// Gets the graph this object belongs to, creating a graph with only this object if necessary.
        /// </summary>
        protected Graph graph
        {
            get
            {
                // A lone object gets a private graph seeded with its own flags and external count,
                // so syncing and collection work the same whether or not it was ever linked.
                if (_graph == null)
                {
                    _graph = new Graph();
                    _graph.graphFlags = flags;
                    _graph.AddNRefs(ext_ref_count);
                    _graph.members.AddLast(new WeakReference(this));
                }
                return _graph;
            }
            set
            {
                _graph = value;
            }
        }

        #region de/serialization

        /// <summary>
        /// Returns the bytes stored in place of a reference field: the target's buffer pointer for
        /// matrices and typed objects, the device function pointer for lambdas, and a zero pointer
        /// for a null reference; any other kind throws.
        /// </summary>
        static public byte[] MarshalPointer(QValue value)
        {
            byte[] bytes;

            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:

                    var matrix = (Matrix)value.value;
                    bytes = matrix == null ? GetBytes(IntPtr.Zero) : GetBytes(matrix.unmanagedptr);
                    break;

                case QValue.Types.QVT_COMPLEXMATRIX:

                    var complex_matrix = (ComplexMatrix)value.value;
                    bytes = complex_matrix == null ? GetBytes(IntPtr.Zero) : GetBytes(complex_matrix.unmanagedptr);
                    break;

                case QValue.Types.QVT_TYPEDOBJECT:

                    var obj = (CpuTypedObject)value.value;

                    if (obj == null)
                        bytes = GetBytes(IntPtr.Zero);
                    else
                        bytes = GetBytes(obj.unmanagedptr);

                    break;
                    
                case QValue.Types.QVT_LAMBDAEXPRESSION:

                    // nested lambda function
                    var lambda = (QLambdaExpression)value.value;
                    var ptr = GetFunctionPointer(lambda);
                    bytes = GetBytes(ptr);
                    break;

                default:
                    throw new NotImplementedException();
            }

            return bytes;
        }

        /// <summary>
        /// Gets the device function pointer from a lambda expression. The lambda's declaring module has to be registered.
        /// </summary>
        /// <param name="lambda">The lambda to be converted to a function pointer.</param>
        public static IntPtr GetFunctionPointer(QLambdaExpression lambda)
        {
            var descriptor = lambda.functionDescriptor;
            var ptr = (IntPtr)CpuMgr.Engine.GetModuleDeviceFunction(descriptor.declaring_module, descriptor.symbol_name);
            return ptr;
        }

        /// <summary>
        /// Unmarshals matrix dimensions from binary data.
        /// </summary>
        private static int[] UnmarshalMatrixDims(Utils.MemorySpan<byte> src, long offset, int max_dims)
        {
            // sizeof(IntPtr) is the matrix pointer
            offset += IntPtr.Size; 

            // unmarshal dims
            int[] dims = new int[max_dims];
            // The dims follow the pointer as consecutive 4-byte ints; on a 64-bit process with
            // offset 0 and max_dims 3 they are read at offsets 8, 12 and 16.
            for (int i = 0; i < max_dims; i++)
                dims[i] = src.ReadInt32(offset + i * 4);

            return dims;
        }

        /// <summary>
        /// Turns a pointer read from a buffer back into a value: zero gives a null reference, a
        /// pointer owned by a known object gives that object, an unregistered pool pointer gets a
        /// new wrapper object, and anything else throws.
        /// </summary>
        static public QValue UnmarshalPointer(Utils.MemorySpan<byte> src, long offset, QTypeInfo type, List<IRefCountable> createList)
        {
            var ptr = src.ReadIntPtr(offset);

            if (ptr == IntPtr.Zero)
                // nullptr
                return new QValue(type.typeSpec, null);

            // A pointer into an existing object's memory maps back to that object, so the value
            // refers to the object that already holds the memory.
            var obj = CpuPin.GetOwner(ptr);
           
            // see if it's dynamic kernel memory
            if (obj == null)
            {
                var engine = CpuMgr.Engine;
                if (engine.IsUnregisteredDynamicMemoryPointer(ptr))
                {
                    switch (type.typeSpec)
                    {
                        case QValue.Types.QVT_TYPEDOBJECT:

                            // The new object adopts the pool memory as its buffer and starts out
                            // dirty in unmanaged memory, so its fields are unmarshalled on the
                            // first managed access.
                            var typed_obj = type.typedObjectDef.CreateInstance<CpuTypedObject>(engine, true, null);
                            ((IPinnableObject)typed_obj).IFoundYouInUnmanagedMemoryAt(ptr);
                            obj = typed_obj;
                            
                            break;

                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                            
                            // The dimensions are not stored at the pointed-to memory, so they are
                            // read from the bytes that follow the pointer in the source buffer.
                            obj = new Matrix(type.GetElementType().GetRawType(CoreLibrary.ComputationEngine.TypeEnvironment, false), UnmarshalMatrixDims(src, offset, type.max_dims));
                            obj.IFoundYouInUnmanagedMemoryAt(ptr);
                            break;

                        case QValue.Types.QVT_COMPLEXMATRIX:

                            obj = new ComplexMatrix(type.GetElementType().GetRawType(engine.TypeEnvironment, false), UnmarshalMatrixDims(src, offset, type.max_dims));
                            obj.IFoundYouInUnmanagedMemoryAt(ptr);
                            break;

                        default:
                            throw new NotImplementedException(String.Format("Unmarshalling an object of type '{0}' from dynamic kernel memory is not implemented yet", type.ToString()));
                    }

                    // the new object needs to be registered as a dynamic kernel memory allocation. in this way, if unmarshalling objects that
                    // contain this pointer, the objects will share the same address.

                    CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(obj);
                    // The caller receives each object this call created through createList.
                    createList.Add((IRefCountable)obj);
                }
                else
                    throw new ApplicationException("Invalid pointer operation in device memory: the kernel function wrote a pointer value to memory that Quasar could not validate.");
            }
            
            return new QValue(type.typeSpec, obj);
        }
        /// <summary>
        /// Gets the raw bytes of an IntPtr.
        /// </summary>
        /// <param name="ptr">The pointer for which to get the raw bytes.</param>
        private static byte[] GetBytes(IntPtr ptr)
        {
            // Emits 4 bytes on a 32-bit process and 8 on a 64-bit one, matching the pointer width
            // that UnmarshalPointer reads back with ReadIntPtr.
            if (IntPtr.Size == sizeof(Int32))
                return BitConverter.GetBytes(ptr.ToInt32());
            else
                return BitConverter.GetBytes(ptr.ToInt64());
        }
        #endregion

        /// <summary>
        /// A second call keeps the existing buffer; ManagedUnsafeArray pins the byte array for its
        /// whole lifetime, so its address can be handed to native code.
        /// </summary>
        void AllocateUnmanagedMemory()
        {
            if (_unsafeArray != null)
                return; // already allocated

            // allocate untagged memory
            this._unsafeArray = new ManagedUnsafeArray(new byte[TypeInfo.typedObjectDef.marshalledSize], false);

            // The new buffer holds no field data yet while the managed fields do, so flagging
            // managed memory as dirty makes the next unmanaged access marshal into it.
            this.flags |= CpuMemFlags.InUnmanagedMemory | CpuMemFlags.DirtyInManagedMem;
        }

        /// <summary>
        /// Delegates to the graph, creating a one-member graph if none exists, so every live linked
        /// object is brought into the requested memory.
        /// </summary>
        internal void TestAccess(CpuMemFlags access)
        {
            graph.TestAccess(access);
        }

        internal void SetDirty(CpuMemFlags dirty)
        {
            // dirty in unmanaged memory only makes sense when unmanaged memory exists
            if (dirty == CpuMemFlags.DirtyInUnmanagedMem && (flags & CpuMemFlags.InUnmanagedMemory) == 0)
                return;

            // The dirty bit is also recorded on the graph, so the next TestAccess treats the whole
            // graph as stale and transfers all its members.
            flags |= dirty;

            if (_graph != null)
                _graph.graphFlags |= dirty;
        }

        public override void BeginRead()
        {
            // Managed fields are refreshed from the buffer before they are read.
            TestAccess(CpuMemFlags.InManagedMemory);
        }

        public override void BeginWrite()
        {
            TestAccess(CpuMemFlags.InManagedMemory);
            // After a write the buffer is stale; the dirty bit makes the next unmanaged access
            // marshal the fields again.
            SetDirty(CpuMemFlags.DirtyInManagedMem);
        }

        #region linking

        /// <summary>
        /// Optionally takes an internal reference on _b, then puts both objects in one graph: _b
        /// joins directly if it has none, otherwise the graph with fewer entries is merged into the
        /// other. Recursive calls pass addRef false, so the reference is taken only once.
        /// </summary>
        public override void Link(QTypedObject _b, bool addRef)
        {
            var other = (CpuTypedObject)_b;

            if (addRef)
                other.ref_count++;

            // already in the same graph
            if (_graph != null && _graph == other._graph)
                return;

            if (other._graph == null)
            {
                // Without addRef the joining object's external count drops by one before being
                // added to the graph's total; an object with ext_ref_count 2 adds 1.
                if (!addRef)
                    other.ext_ref_count--;

                // Reading graph creates this object's graph if it had none, so both objects end up
                // sharing it.
                other._graph = graph;
                _graph.AddNRefs(other.ext_ref_count);
                _graph.members.AddLast(new WeakReference(other));
                return;
            }

            if (_graph == null)
            {
                other.Link(this, false);
                return;
            }

            // merge the smaller graph into the larger one
            if (graph.members.Count < other.graph.members.Count)
            {
                other.Link(this, false);
                return;
            }

            // Reached only when this graph has at least as many entries as the other; with 5 and 2
            // entries, the 2 entries move here, and if the sizes were swapped the roles would have
            // been swapped above.
            LinkHelper(other);
        }

        /// <summary>
        /// Adds the other graph's external count, then moves its live members here. Clearing the
        /// old list leaves the old graph empty, so its collection pass returns at once.
        /// </summary>
        private void LinkHelper(CpuTypedObject other)
        {
            var otherGraph = other.graph;

            graph.AddNRefs(other.graph.GetRefs());

            foreach (var item in otherGraph)
            {
                item.graph = graph;
                graph.members.AddLast(new WeakReference(item));
            }

            otherGraph.members.Clear();
        }

        /// <summary>
        /// Drops the internal reference that Link took with addRef; at zero or below the object is
        /// disposed together with the references its pointer fields hold.
        /// </summary>
        public override void Unlink(QTypedObject _b)
        {
            var other = (CpuTypedObject)_b;

            if (--other.ref_count <= 0)
                other.Dispose(true);
        }

        #endregion

        /// <summary>
        /// Requires the buffer to exist, as it does after a transfer to unmanaged memory or a pin.
        /// </summary>
        public IntPtr unmanagedptr
        {
            get { return _unsafeArray.Pointer; }
        }

        CpuMemFlags IPinnableObject.MemFlags
        {
            get { return flags; }
        }

        void IPinnableObject.SetDirtyInUnmanagedMemory()
        {
            SetDirty(CpuMemFlags.DirtyInUnmanagedMem);
            // The graph bit is set here even when SetDirty returned early for an object without a
            // buffer, and the graph is created if needed.
            graph.graphFlags |= CpuMemFlags.DirtyInUnmanagedMem;
        }

        public void TransferToUnmanagedMemory(bool nocopy)
        {
            graph.TestAccess(CpuMemFlags.InUnmanagedMemory);
        }

        public void TransferToManagedMemory()
        {
            graph.TestAccess(CpuMemFlags.InManagedMemory);
        }

        /// <summary>
        /// Syncs fields to managed memory when the type marshals references, then frees the buffer.
        /// An external disposal also walks the objects reachable through pointer fields whose
        /// internal count falls to zero, and disposes non-fixed-length field values along the way;
        /// graph collection passes false and skips that walk.
        /// </summary>
        private void Dispose(bool isExternal)
        {
            // Because Disposed is set first, a second call, for example one reached again through
            // the graph's collection pass, returns here.
            if (flags == CpuMemFlags.Disposed)
                return;

            flags = CpuMemFlags.Disposed;

            // Field values are made current before the buffer is freed, because the walk below
            // reads them through field.get.
            if ((TypeInfo.typedObjectDef.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) > 0)
                TestAccess(CpuMemFlags.InManagedMemory);

            if (_unsafeArray != null)
            {
                var engine = CpuMgr.Engine;
                // Pool memory was registered when the object was created from a pool pointer, so
                // it is unregistered before the array's Dispose returns the memory to the pool.
                if (engine.IsDynamicMemoryPointer(_unsafeArray.Pointer))
                    engine.DynKernelMemoryMgr.UnregisterObject(this);

                CoreUtils.DisposeObj<ICpuUnsafeArray>(ref _unsafeArray);
            }

            if (isExternal)
            {
                var computationEngine = CoreLibrary.ComputationEngine;
                // Uses a queue instead of recursion, so long chains of pointer fields stay off the
                // call stack; each member whose internal count reaches zero is enqueued and its
                // fields are processed in turn.
                var disposeQ = new Queue<CpuTypedObject>();
                disposeQ.Enqueue(this);

                while (disposeQ.Count > 0)
                {
                    var item = disposeQ.Dequeue();
                    var info = item.TypeInfo.GetTypedObjectInfo();

                    foreach (var field in info.fields.Values)
                    {
                        switch (field.type.typeSpec)
                        {
                            case QValue.Types.QVT_SCALAR:
                            case QValue.Types.QVT_COMPLEXSCALAR:
                                break;

                            case QValue.Types.QVT_TYPEDOBJECT:
                                // Only pointer fields hold a counted reference; embedded typed
                                // objects are not followed here.
                                if (field.type.IsPointer)
                                {
                                    var ptrVal = field.get(computationEngine, item);
                                    if (ptrVal.value != null)
                                    {
                                        var member = (CpuTypedObject)ptrVal.value;
                                        if (--member.ref_count == 0)
                                            disposeQ.Enqueue(member);
                                    }
                                }
                                break;

                            default:
                                // Fields without a fixed typeLength hold reference values such as
                                // matrices, which are disposed; fixed-length fields are skipped.
                                if (!field.type.typeLength.HasValue)
                                {
                                    var val = field.get(computationEngine, item);
                                    val.Dispose();
                                }
                                break;
                        }
                    }

                    total_count--;
                }
            }

            // If no external references reach the graph any more, its other members without
            // external references are disposed too; _graph is then cleared so this object no
            // longer belongs to it.
            if (_graph != null && _graph.ext_ref_count == 0)
                _graph.GarbageCollection();

            _graph = null;
        }
       
        /// <summary>
        /// Sets this object's pinned state and queues its reference-type members and lambda
        /// closures on pinQ, so the same state can spread through the object tree without recursion
        /// here.
        /// </summary>
        void IPinnableObject.OnCpuPinnedStateChanged(Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            CpuMemFlags _new = pinned ? CpuMemFlags.Pinned : CpuMemFlags.None;

            // When the pinned bit already matches, nothing is queued, so an object reached a
            // second time through pinQ adds nothing more.
            if ((flags & CpuMemFlags.Pinned) == _new)
                // nothing changed
                return;

            // reset pinned flags
            flags &= ~CpuMemFlags.Pinned;
            // After the pinned bit is replaced, a buffer is allocated if none exists, since
            // pinning acts on the buffer.
            flags |= _new;

            // initialize in unmanagedmemory...
            if (_unsafeArray == null)
                AllocateUnmanagedMemory();

            // transfer to new state
            if (pinned)
                _unsafeArray.Pin();
            else
                _unsafeArray.Unpin();

            // need to reflect pinned state in members, too
            BeginRead();
            // BeginRead synced the graph to managed memory, so the member values read below are
            // current; only types that marshal references have members to queue.
            if ((TypeInfo.typedObjectDef.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) > 0)
            {
                var computationEngine = CoreLibrary.ComputationEngine;
                foreach (var field in TypeInfo.typedObjectDef.fields.Values)
                {
                    // Only pin reference-type members
                    if (field.type.typeLength.HasValue)
                        continue;

                    switch (field.type.typeSpec)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                        case QValue.Types.QVT_TYPEDOBJECT:

                            var val = field.get(computationEngine, this);
                            var _obj = (IPinnableObject)val.value;

                            if (_obj != null)
                                pinQ.Enqueue(_obj);

                            break;

                        case QValue.Types.QVT_LAMBDAEXPRESSION:
                            var lambdaExpr = (QLambdaExpression)field.get(computationEngine, this).value;
                            var _obj2 = lambdaExpr == null ? null : (IPinnableObject)lambdaExpr.closure;

                            if (_obj2 != null)
                                pinQ.Enqueue(_obj2);

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// With decRef the external count shown is one lower, so 3 is shown as 2.
        /// </summary>
        public override string DebugInfoToString(bool decRef)
        {
            return String.Format("int refs: {0}, ext refs: {1}", ref_count, decRef ? ext_ref_count - 1 : ext_ref_count);
        }

        /// <summary>
        /// Public disposal is external, so it also releases the references held by pointer fields.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Manages a graph of Cpu objects
        /// </summary>
        protected class Graph : IEnumerable<CpuTypedObject>, IRefCountable
        {
            // number of external references includes references to any object of the graph
            // if 0, the graph is subject to garbage collection
            public long ext_ref_count;

            /// <summary>
            /// Graph members are stored as weak references to allow for garbage collection when the object zeroes its ext_ref_count.
            /// </summary>
            public LinkedList<WeakReference> members;

            // flags of the OR'ed objects added to the list. this is used to detect which objects need to be transferred when
            // the graph is accessed and needs to be synced.
            public CpuMemFlags graphFlags;

            /// <summary>
            /// Set while GarbageCollection runs; disposing a member calls GarbageCollection on this
            /// same graph again, and the flag makes that nested call return.
            /// </summary>
            bool is_gc;

            public Graph()
            {
                this.members = new LinkedList<WeakReference>();
            }

            /// <summary>
            /// Yields only members whose weak reference is still alive, skipping collected ones
            /// without removing them from the list.
            /// </summary>
            public IEnumerator<CpuTypedObject> GetEnumerator()
            {
                foreach (WeakReference reference in this.members)
                    if (reference.IsAlive)
                        yield return (CpuTypedObject)reference.Target;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                foreach (WeakReference reference in this.members)
                    if (reference.IsAlive)
                        yield return (CpuTypedObject)reference.Target;
            }

            #region memory marshalling

            /// <summary>
            /// Marshals each live member whose own flags or the graph's flags mark managed memory
            /// as dirty, so a graph-level dirty bit re-marshals every member; dead weak references
            /// are pruned along the way.
            /// </summary>
            void TransferToUnmanagedMemory()
            {
                var _node = this.members.First;

                while (_node != null)
                {
                    // next is read before a possible Remove, so the walk can continue after the
                    // node is unlinked.
                    var next = _node.Next;

                    if (!_node.Value.IsAlive)
                    {
                        // object collected by GC
                        this.members.Remove(_node);
                        _node = next;
                        continue;
                    }

                    var item = (CpuTypedObject)_node.Value.Target;

                    // allocate memory if necessary
                    if ((item.flags & CpuMemFlags.InUnmanagedMemory) == 0)
                        item.AllocateUnmanagedMemory();

                    // if the object is dirty in managed memory, marshal to unmanaged memory
                    if ((item.flags | graphFlags) .HasFlag(CpuMemFlags.DirtyInManagedMem))
                    {
                        using (var span = item._unsafeArray.CreateMemorySpan())
                            item.MarshalObj(item.TypeInfo.typedObjectDef, span, 0, MarshalPointer, CoreLibrary.ComputationEngine);

                        // After marshalling, the buffer and the managed fields agree, so both
                        // dirty bits are cleared.
                        item.flags &= ~(CpuMemFlags.DirtyInManagedMem | CpuMemFlags.DirtyInUnmanagedMem);
                        item.flags |= CpuMemFlags.InUnmanagedMemory;                        
                    }

                    _node = next;
                }

                // InManagedMemory stays set, so the fields count as valid in both places until one
                // side is marked dirty again.
                this.graphFlags &= ~(CpuMemFlags.DirtyInManagedMem | CpuMemFlags.DirtyInUnmanagedMem);
                this.graphFlags |= CpuMemFlags.InUnmanagedMemory;
            }

            void TransferToManagedMemory()
            {
                // Filled during unmarshalling with objects created from pool pointers and values
                // that were replaced in fields.
                List<IRefCountable> postProcessCreateList = new List<IRefCountable>(),
                                    postProcessDisposeList = new List<IRefCountable>();


                var _node = this.members.First;

                while (_node != null)
                {
                    var next = _node.Next;
                    if (!_node.Value.IsAlive)
                    {
                        // gc'ed
                        this.members.Remove(_node);
                        _node = next;
                        continue;
                    }

                    // A member is unmarshalled when it or the graph has unmanaged memory marked
                    // dirty, for example after SetDirtyInUnmanagedMemory.
                    var item = (CpuTypedObject)_node.Value.Target;

                    // if the object is dirty in unmanaged memory, marshal to managed memory
                    if ((item.flags | graphFlags) .HasFlag(CpuMemFlags.DirtyInUnmanagedMem))
                    {
                        using (var span = item._unsafeArray.CreateMemorySpan())
                            item.UnmarshalObj(item.TypeInfo.typedObjectDef, span, 0, 
                                CoreLibrary.ComputationEngine, 
                                postProcessDisposeList, postProcessCreateList, UnmarshalPointer);

                        item.flags &= ~(CpuMemFlags.DirtyInManagedMem | CpuMemFlags.DirtyInUnmanagedMem);
                        item.flags |= CpuMemFlags.InManagedMemory;
                    }

                    _node = next;
                }

                this.graphFlags &= ~(CpuMemFlags.DirtyInManagedMem | CpuMemFlags.DirtyInUnmanagedMem);
                this.graphFlags |= CpuMemFlags.InManagedMemory;

                // Values that unmarshalling replaced in a field lose the reference the field held
                // (once the graph is synced, as disposing one reads the graph). Objects created from
                // pool pointers keep theirs: the field now owns it (Link without addRef).
                foreach (IPinnableObject replaced in postProcessDisposeList)
                    replaced.InternalReleaseRef();
            }

            /// <summary>
            /// Transfers only when the target copy is missing or the other copy is dirty. With
            /// graphFlags InManagedMemory|InUnmanagedMemory|DirtyInManagedMem, an InUnmanagedMemory
            /// access marshals, while an InManagedMemory access does nothing.
            /// </summary>
            public void TestAccess(CpuMemFlags access)
            {
                if ((access & CpuMemFlags.InUnmanagedMemory) != 0
                    && (((graphFlags & CpuMemFlags.InUnmanagedMemory) == 0) || ((graphFlags & CpuMemFlags.DirtyInManagedMem) != 0)))
                    TransferToUnmanagedMemory();

                if ((access & CpuMemFlags.InManagedMemory) != 0
                    && (((graphFlags & CpuMemFlags.InManagedMemory) == 0) || ((graphFlags & CpuMemFlags.DirtyInUnmanagedMem) != 0)))
                    TransferToManagedMemory();
            }

            #endregion

            #region garbage collection

            /// <summary>
            /// Disposes and removes members whose external count is zero or below, skips members
            /// already disposed, and prunes dead weak references; it returns at once on an empty
            /// list or a nested call.
            /// </summary>
            internal void GarbageCollection()
            {
                if (this.is_gc || members.Count == 0)
                    return;

                is_gc = true;

                var _node = this.members.First;
                while (_node != null)
                {
                    var next = _node.Next;

                    if (!_node.Value.IsAlive)
                    {
                        // gc'ed
                        this.members.Remove(_node);
                    }
                    else if (((CpuTypedObject)_node.Value.Target).ext_ref_count <= 0
                        && ((CpuTypedObject)_node.Value.Target).flags != CpuMemFlags.Disposed)
                    {
                        // no external references remaining, dispose object
                        ((CpuTypedObject)_node.Value.Target).Dispose(false);
                        this.members.Remove(_node);
                    }
                    _node = next;
                }
                is_gc = false;
            }

            #endregion

            #region IRefCountable implementation

            public void Addref()
            {
                this.ext_ref_count++;
            }

            /// <summary>
            /// Used when objects join a graph, to carry their existing external counts into the
            /// graph's total.
            /// </summary>
            public void AddNRefs(long N)
            {
                this.ext_ref_count += N;
            }

            public long GetRefs()
            {
                return this.ext_ref_count;
            }

            public void Release()
            {
                this.ext_ref_count--;
            }

            #endregion
        }
    }
}
