/*
 * Implements the CPU-side pinnable interface for CuTypedObject, so the object can also live in a
 * host unmanaged buffer next to its managed and device copies. Flags are translated from
 * CuMemFlags to CpuMemFlags, while transfers and dirty marks go through the object's graph.
 * Pinning lazily allocates the unmanaged buffer, pins or unpins it, and queues referenced objects
 * so the caller's pin queue reaches the whole structure. Objects found in dynamic kernel memory
 * wrap the kernel's address instead of allocating.
 */
using System;
using System.Collections.Generic;

using Quasar.Computations.CPU;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Computations.CUDA
{
    public partial class CuTypedObject
    {
        /// <summary>
        /// Reads _unsafeArray, which is set only by AllocateUnmanagedMemory or
        /// IFoundYouInUnmanagedMemoryAt, so one of them must have run first.
        /// </summary>
        public IntPtr unmanagedptr
        {
            get { return _unsafeArray.Pointer; }
        }

        CpuMemFlags CPU.IPinnableObject.MemFlags
        {
            get
            {
                // Each CuMemFlags bit is tested on its own and mapped to its CPU counterpart;
                // device bits have no counterpart and are dropped. Example:
                // InSystemMemory|DirtyInDevMem becomes InManagedMemory alone.
                return (CpuMemFlags)
                    (((flags & CuMemFlags.InSystemMemory) > 0 ? CpuMemFlags.InManagedMemory : CpuMemFlags.None)
                    | ((flags & CuMemFlags.InUnmanagedMemory) > 0 ? CpuMemFlags.InUnmanagedMemory : CpuMemFlags.None)
                    | ((flags & CuMemFlags.DirtyInSysMem) > 0 ? CpuMemFlags.DirtyInManagedMem : CpuMemFlags.None)
                    | ((flags & CuMemFlags.DirtyInUnmanagedMem) > 0 ? CpuMemFlags.DirtyInUnmanagedMem : CpuMemFlags.None)
                    | ((flags & CuMemFlags.PinnedInSysMem) > 0 ? CpuMemFlags.Pinned : CpuMemFlags.None));
            }
        }

        void CPU.IPinnableObject.SetDirtyInUnmanagedMemory()
        {
            SetDirty(CuMemFlags.DirtyInUnmanagedMem);
            // The graph flag is set here too, so the graph carries the mark even when SetDirty
            // returns early.
            graph.graphFlags |= CuMemFlags.DirtyInUnmanagedMem;
        }

        void CPU.IPinnableObject.TransferToManagedMemory()
        {
            // Both transfers go through the graph's TestAccess, the same call the device-side
            // transfers use.
            graph.TestAccess(CuMemFlags.InSystemMemory, null);
        }

        void CPU.IPinnableObject.TransferToUnmanagedMemory(bool nocopy)
        {
            graph.TestAccess(CuMemFlags.InUnmanagedMemory, null);
        }

        private void AllocateUnmanagedMemory()
        {
            // Runs only once; later calls keep the buffer. Example: an object with only
            // InDeviceMemory set gains InUnmanagedMemory and DirtyInDevMem, so the next unmanaged
            // access copies from the device.
            if (_unsafeArray == null)
            {
                // Unmanaged memory reuses the device layout, which is only valid when both pointer
                // widths are equal.
                if (CoreLibrary.ComputationEngine.TypeEnvironment.devicePtrSize != CoreLibrary.ComputationEngine.TypeEnvironment.intPtrSize)
                    throw new NotSupportedException("Attempt to transfer objects to unmanaged memory that have a different layout in GPU memory than in CPU memory.");

                // The buffer has marshalledSize bytes, the same count used for the device
                // allocation.
                _unsafeArray = new ManagedUnsafeArray(new byte[TypeInfo.typedObjectDef.marshalledSize], false);
                
                // The copy that is currently valid is marked dirty so that the new unmanaged
                // buffer gets filled from it.
                flags |= CuMemFlags.InUnmanagedMemory |
                    ((flags & CuMemFlags.InSystemMemory) > 0 ? CuMemFlags.DirtyInSysMem :
                    (flags & CuMemFlags.InDeviceMemory) > 0 ? CuMemFlags.DirtyInDevMem : CuMemFlags.None);
            }
        }

        void CPU.IPinnableObject.OnCpuPinnedStateChanged(Queue<CPU.IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            // skip if no state change required
            if (pinned == !((flags & CuMemFlags.PinnedInSysMem) == 0))
                return;

            //now flip the flag around
            flags &= ~CuMemFlags.PinnedInSysMem;
            flags = (CuMemFlags)((int)flags | (pinned ? (int)CuMemFlags.PinnedInSysMem : (int)CuMemFlags.None));

            // Called when pinning and unpinning; it does nothing once the buffer exists, so Pin or
            // Unpin always has an array.
            AllocateUnmanagedMemory();

            if (pinned)
                _unsafeArray.Pin();
            else
                _unsafeArray.Unpin();

            // now enumerate all objects that are inside
            foreach (var item in TypeInfo.typedObjectDef.fields.Values)
            {
                switch (item.type.typeSpec)
                {
                    case QValue.Types.QVT_TYPEDOBJECT:

                        // retrieve object 
                        if (!item.type.IsPointer)
                            continue;

                        goto case QValue.Types.QVT_MATRIX;

                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_CELLMATRIX:

                        // Only dynamically sized matrices and cell matrices are held by reference;
                        // fixed-size ones sit inline in this buffer and need no separate pinning.
                        if (!item.type.typeLength.HasValue && item.type.fixedMatrixSize == null ||
                            item.type.typeSpec == QValue.Types.QVT_CELLMATRIX)
                        {
                            // Fields are read through the global computation engine, since this
                            // path has no command to take an engine from.
                            var cobj = (CPU.IPinnableObject)item.get(CoreLibrary.ComputationEngine, this).value;
                            if (cobj != null)
                                pinQ.Enqueue(cobj);
                        }
                        break;

                    // The closure of a lambda field is queued so its captured state is pinned
                    // along with this object.
                    case QValue.Types.QVT_LAMBDAEXPRESSION:
                        var fcVal = (QLambdaExpression)item.get(CoreLibrary.ComputationEngine, this).value;
                        var fc = fcVal == null ? null : (CPU.IPinnableObject)fcVal.closure;

                        if (fc != null)
                            pinQ.Enqueue(fc);

                        break;
                }
            }
        }

        void CPU.IPinnableObject.IFoundYouInUnmanagedMemoryAt(IntPtr address)
        {
            var ftd = this.TypeInfo.GetTypedObjectInfo();

            // No memory is allocated: the buffer wraps the kernel's address with marshalledSize
            // bytes.
            this._unsafeArray = new DynKernelMemoryUnsafeArray(typeof(byte), address, ftd.marshalledSize);
            // All earlier flags are replaced; only the unmanaged copy exists and it is marked
            // dirty, so a managed access copies from it.
            this.flags = CuMemFlags.InUnmanagedMemory | CuMemFlags.DirtyInUnmanagedMem;
            // The wrapper starts with one reference, held by the caller's createList bookkeeping; that
            // bookkeeping and links decide how long it lives.
            this.ref_count = 1;
        }
    }
}
