/*
 * Holds the per-object state of a CUDA typed object, namely its device pointer, unmanaged array,
 * memory flags and object id, and implements its disposal and its pinning interface. Dispose(true)
 * frees the device memory and walks the object's fields, releasing every object it points to and
 * disposing those that reach zero; Dispose(false) skips that walk. Accesses and pinning requests
 * go through the object's graph, which moves all linked objects together. OnPinnedStateChanged
 * hands referenced objects to the caller's queue so that pinning spreads through the object graph.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

using GASS;
using GASS.CUDA;
using GASS.CUDA.Types;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Computations.CUDA
{
    public unsafe partial class CuTypedObject : QTypedObject, IPinnableObject
    {
        /// <summary>
        /// Zero means no device allocation; AcquireDeviceResources allocates only then.
        /// </summary>
        [NonSerialized()]
        protected CUdeviceptr devicePtr;
        [NonSerialized]
        protected CPU.ICpuUnsafeArray _unsafeArray;
        /// <summary>
        /// None marks a disposed object: Dispose returns early on it, the graph getter builds no
        /// graph for it and garbage collection skips it.
        /// </summary>
        [NonSerialized]
        public CuMemFlags flags;
        [NonSerialized]
        readonly int oid;

        #region Construction and destruction
        // Creates a new object that never existed on device before
        public CuTypedObject()
        {
            // A new object starts with only a system-memory copy; total_count is thread-static, so
            // each thread counts its own instances.
            this.flags = CuMemFlags.InSystemMemory;

            total_count++;
            this.oid = CuMgr.Engine.CreateOid();
        }

        #region Lifetime tracking

        //  Purpose: Frees the device memory of the object and detaches it from its graph.
        //
        //  Called from reference counting functions
        //
        //  Variants: when isExternal is set, the references held by the fields of the object are released as well.
        //  The alternative version is called from GarbageCollection()
        void Dispose(bool isExternal)
        {
            // Clearing the flags right after this check makes repeated calls return here, so an
            // object reached both by a field walk and by garbage collection is freed once.
            if (this.flags == CuMemFlags.None) 
                return;

            // we can no more pin it
            this.flags = CuMemFlags.None;

            // If Result is a pinned object, then we need to copy back the value to system memory
            if ((TypeInfo.GetTypedObjectInfo().flags & TypedObjectInfo.TypedObjectFlags.Pinned) > 0)
                TestAccess(CuMemFlags.InSystemMemory);

            // Free everything in device memory that we have
            if (devicePtr != default(CUdeviceptr))
                CuMgr.Engine.Free(typeof(byte), ref devicePtr, TypeInfo.typedObjectDef.marshalledSize, CuMemFlags.None);

            // Release references only if we are disposed by an external request
            // Otherwise we get Dispose called multiple times, as we are also called from GarbageCollection()
            if (isExternal)
            {
                // A breadth-first walk over pointer fields: each referenced typed object loses one
                // reference, and at zero it is queued so that its own fields are walked before it
                // is disposed without a second walk. Scalars and embedded typed objects hold
                // nothing to release. Example: this → B → C, with one reference each, disposes B
                // and then C from the same queue.
                var engine = CoreLibrary.ComputationEngine;
                var queue = new Queue<CuTypedObject>();
                queue.Enqueue(this);

                while (queue.Count > 0)
                {
                    var o = queue.Dequeue();
                    var typedef = o.TypeInfo.GetTypedObjectInfo();

                    foreach (var item in typedef.fields.Values)
                    {
                        switch (item.type.typeSpec)
                        {
                            case QValue.Types.QVT_SCALAR:
                            case QValue.Types.QVT_COMPLEXSCALAR:
                                continue;

                            case QValue.Types.QVT_TYPEDOBJECT:
                                if (item.type.IsPointer)
                                {
                                    // it's a pointer
                                    var ptrvalue = item.get(engine, o);
                                    if (ptrvalue.value != null)
                                    {
                                        var cptr = (CuTypedObject)ptrvalue.value;
                                        if (--cptr.ref_count == 0)
                                            queue.Enqueue(cptr);

                                    }
                                }
                                else // direct field
                                    continue;

                                break;

                            // Cell matrices, and matrices with neither a fixed length nor a fixed
                            // size, have their stored value disposed.
                            case QValue.Types.QVT_CELLMATRIX:
                                var _matvalue = item.get(engine, o);
                                _matvalue.Dispose(); // release all references stored in here
                                break;

                            default:

                                if (!item.type.typeLength.HasValue && item.type.fixedMatrixSize == null)
                                {
                                    var matvalue = item.get(engine, o);
                                    matvalue.Dispose(); // release all references stored in here
                                }
                                break;
                        }


                    }

                    // this is already marked disposed, so only the queued objects are disposed
                    // here.
                    if (o != this)
                        o.Dispose(false);
                }
            }

            CuTypedObject.total_count--;

            // Disposing may leave the graph with no external references, which triggers collection
            // of the remaining members; during a collection the graph's guard makes this call
            // return at once.
            if (_graph != null)
                if (_graph.ext_ref_count == 0)
                    _graph.GarbageCollection();

            // Detaching leaves a disposed object with no graph, so the graph getter returns null
            // for it.
            _graph = null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #endregion

        #region GPU properties
        public CUdeviceptr deviceptr
        {
            get { return devicePtr; }
        }

        /// <summary>
        /// Goes through the explicit interface method, which allocates only when no device pointer
        /// exists.
        /// </summary>
        private void AllocateDeviceMemory()
        {
            ((IPinnableObject)this).AcquireDeviceResources();
        }

        /// <summary>
        /// Uses _graph directly, so an object that has never had a graph moves nothing.
        /// </summary>
        internal void TestAccess(CuMemFlags access)
        {
            if (_graph != null)
                _graph.TestAccess(access, null);
        }

        /// <summary>
        /// SetDirty ignores a device or unmanaged dirty flag when the object holds no copy there,
        /// so it never marks a missing copy as newer; other flags are set on the object and its
        /// graph. Example: DirtyInDevMem on an object with only InSystemMemory changes nothing.
        /// </summary>
        internal void SetDirty(CuMemFlags dirty)
        {
            if (dirty == CuMemFlags.DirtyInDevMem && (flags & CuMemFlags.InDeviceMemory) == 0)
                return;

            if (dirty == CuMemFlags.DirtyInUnmanagedMem && (flags & CuMemFlags.InUnmanagedMemory) == 0)
                return;

            flags |= dirty;

            if (_graph != null)
                _graph.graphFlags |= dirty;
        }

        public override void BeginRead()
        {
            TestAccess(CuMemFlags.InSystemMemory);
        }

        /// <summary>
        /// The object is brought into system memory before being marked dirty there, so the next
        /// device or unmanaged access uploads the written data.
        /// </summary>
        public override void BeginWrite()
        {
            TestAccess(CuMemFlags.InSystemMemory);
            SetDirty(CuMemFlags.DirtyInSysMem);
        }

        CuMemFlags IPinnableObject.MemFlags
        {
            get { return flags; }
        }

        /// <summary>
        /// The graph getter creates a graph when needed, so the graph-wide bit is set even when
        /// SetDirty ignored the request.
        /// </summary>
        void IPinnableObject.SetDirtyInDeviceMemory()
        {
            SetDirty(CuMemFlags.DirtyInDevMem);
            graph.graphFlags |= CuMemFlags.DirtyInDevMem;
        }

        void IPinnableObject.SetDirtyInSystemMemory()
        {
            SetDirty(CuMemFlags.DirtyInSysMem);
            graph.graphFlags |= CuMemFlags.DirtyInSysMem;
        }


        public void SetDirtyInTextureMemory()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Synchronises the whole graph rather than this object alone.
        /// </summary>
        public void TransferToDeviceMemory(CuStream stream, bool nocopy)
        {
            graph.TestAccess(CuMemFlags.InDeviceMemory, stream);
        }

        public void TransferToSystemMemory(CuStream stream)
        {
            graph.TestAccess(CuMemFlags.InSystemMemory, stream);
        }

        void IPinnableObject.TransferToArrayMemory(CuStream stream, bool nocopy)
        {
            throw new NotSupportedException();
        }

        long IPinnableObject.EstimateMemoryFootprint()
        {
            return TypeInfo.typedObjectDef.marshalledSize;
        }

        /// <summary>
        /// Allocation marks the object dirty in system memory, so the next device transfer uploads
        /// its contents into the new buffer.
        /// </summary>
        void IPinnableObject.AcquireDeviceResources()
        {
            if (devicePtr == default(CUdeviceptr))
            {
                devicePtr = CuMgr.Engine.Allocate(typeof(byte), TypeInfo.typedObjectDef.marshalledSize, this as CuTypedObject, CuMemFlags.None);
                flags |= CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInSysMem;
            }
        }

        /// <summary>
        /// Reads the device copy back before freeing it, so its data survives in system memory.
        /// </summary>
        void IPinnableObject.DisposeDeviceResources()
        {
            // first make sure we are in system memory
            TestAccess(CuMemFlags.InSystemMemory);

            // free all references to the device memory -- we no longer own a device resource
            flags &= ~CuMemFlags.InDeviceMemory;

            if (devicePtr != default(CUdeviceptr))
                CuMgr.Engine.Free(typeof(byte), ref devicePtr, TypeInfo.typedObjectDef.marshalledSize, CuMemFlags.None);
        }

        /// <summary>
        /// Sets or clears PinnedInDevMem and returns if nothing changes; pinning allocates device
        /// memory. Objects reached through pointer fields, variable-sized and cell matrices, and
        /// lambda closures are then queued on pinQ for the caller to update in turn.
        /// </summary>
        void IPinnableObject.OnPinnedStateChanged(CuCommand cmd, Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            var flag = pinned ? CuMemFlags.PinnedInDevMem : CuMemFlags.None;

            // skip in case no change
            if ((flags & CuMemFlags.PinnedInDevMem) == flag)
                return;

            // update the pinning flag
            flags &= ~CuMemFlags.PinnedInDevMem;
            flags |= flag;

            if ((flags & CuMemFlags.PinnedInDevMem) > 0)
            // actually allocates the device memory
                AllocateDeviceMemory();
            
            var engine = cmd == null ? null : cmd.Engine;
            if (engine == null)
                engine = CuMgr.Engine;

            // now enumerate all objects that are inside
            foreach (var item in TypeInfo.typedObjectDef.fields.Values)
            {
                switch (item.type.typeSpec)
                {
                    case QValue.Types.QVT_TYPEDOBJECT:

                        // retrieve object 
                        if (!item.type.IsPointer)
                            continue;

                        // A typed-object pointer is handled by the matrix case and queued under
                        // the same size test.
                        goto case QValue.Types.QVT_MATRIX;

                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_CELLMATRIX:

                        // Matrices with a fixed length or size are skipped; cell matrices are
                        // always queued when not null.
                        if (!item.type.typeLength.HasValue && item.type.fixedMatrixSize == null ||
                            item.type.typeSpec == QValue.Types.QVT_CELLMATRIX)
                        {
                            var lval = item.get(engine, this);
                            var cobj = (IPinnableObject)lval.value;
                            if (cobj != null)
                                pinQ.Enqueue(cobj);
                        }
                        break;

                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        var fcVal = (QLambdaExpression)item.get(engine, this).value;
                        var fc = fcVal == null ? null : (IPinnableObject)fcVal.closure;

                        if (fc != null)
                            pinQ.Enqueue(fc);

                        break;
                }
            }
        }

        /// <summary>
        /// Returns the id the engine assigned in the constructor.
        /// </summary>
        int IPinnableObject.GetOid()
        {
            return oid;
        }

        #endregion
    }
}
