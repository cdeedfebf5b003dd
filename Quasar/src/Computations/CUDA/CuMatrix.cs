using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GASS.CUDA;
using GASS.CUDA.OpenGL;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Computations.CPU;
using Quasar.Computations.Interfaces;
using Quasar.Computations.Math;
using static Quasar.Computations.Math.GenericOperations;
using Quasar.Computations.Runtime;
using Quasar.Computations.Runtime.Dynamic;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Computations.CUDA
{
    using Math = System.Math;

    /// <summary>
    /// Host-side handle for one matrix. Each operation below either launches a kernel on devicePtr
    /// or falls back to the inherited CPU code on elem, and the flags field decides which copy is
    /// current. IPinnableObject is the contract the command layer uses to pin, transfer and free
    /// device memory, and Addref and Release give callers owned references to returned results.
    /// </summary>
    public sealed class CuMatrix : Matrix, IPinnableObject, IRefCountable
    {
        /// <summary>
        /// Device buffer of CalculateAllocationSizeBytes bytes; the default value means nothing is
        /// allocated. TransferToDeviceMemory and pinning allocate it lazily through
        /// AcquireDeviceResources. With pinned-host or unified allocation the same address also
        /// backs the unmanaged host array, so host and device see the same bytes.
        /// </summary>
        CUdeviceptr devicePtr;
        /// <summary>
        /// CUDA array for texture reads and surface writes; a zero Pointer means it is not
        /// allocated. Only AllocateArrayMemory creates it; TransferToArrayMemory throws while it is
        /// zero, and Dispose frees it only when it is nonzero.
        /// </summary>
        CUarray arrayPtr;

        /// <summary>
        /// Placement and coherence bits. The In* bits say which copies hold the data, the Dirty*
        /// bits say which copy was written after the others, PinnedHostMem and UnifiedMem say host
        /// and device share memory, and PinnedInDevMem tracks pinning by a command. The value None
        /// marks a disposed matrix, which IsDisposed, ToString and TransferToDeviceMemory test for.
        /// </summary>
        CuMemFlags flags;

        /// <summary>
        /// Cached bounds of the element values, or null when unknown. They are set at construction
        /// (constant, identity, sequence or caller-supplied), filled in by Minimum and Maximum, and
        /// merged by UpdateMinMax; a SetDirty call that records a write clears them.
        /// CheckIndexBounds trusts them, and a matrix whose two bounds are both 0.0 is zero-filled
        /// on the device instead of copied.
        /// </summary>
        double? maxValue;
        double? minValue;

        /// <summary>
        /// Marks a row vector of evenly spaced values that can be described by its first two
        /// elements (start and start+step). FakeSeq stores only those two, and CompleteFakeSeq
        /// writes the rest on the host. Any recorded write clears the flag for matrices with more
        /// than one element. Replicate, Reshape, ShuffleDims and CopyPreserved clear it on their
        /// results.
        /// </summary>
        bool isSequence;

        /// <summary>
        /// Identifier handed out by the engine at construction and returned through
        /// IPinnableObject.GetOid.
        /// </summary>
        readonly int oid;

        /// <summary>
        /// Count of live CuMatrix instances created on the current thread. Both base constructor
        /// chains increment it once, and Dispose decrements it once under its flags guard, so a
        /// second Dispose leaves it unchanged. Because the field is ThreadStatic, a matrix disposed
        /// on another thread lowers that thread's count instead.
        /// </summary>
        [ThreadStatic] internal static int total_count;

        /// <summary>
        /// Per-block work size
        /// </summary>
        const int MIN_WORKDIM = 65536;

        #region Constructors

        /// <summary>
        /// Forwards with no element shape limit; the chained constructor allocates device storage
        /// for types that have a device layout.
        /// </summary>
        public CuMatrix(AllocationFlags flags, Type elemType, params int[] dims)
            : this(flags, elemType, ElemMaxDims.None, dims)
        {
        }

        /// <summary>
        /// Wraps existing host data with no element shape limit; the data stays in system memory
        /// unless the allocation flags request texture or forced GPU placement.
        /// </summary>
        public CuMatrix(AllocationFlags flags, Type elemType, Array re, params int[] dims)
            : this(flags, elemType, re, ElemMaxDims.None, dims)
        {
        }

        /// <summary>
        /// NOTE: These min-max values are used to optimize computation, BUT, to be sure that they are enforced, manual additional bounds checking is needed for input
        /// </summary>
        public CuMatrix(AllocationFlags flags, Type elemType, Array re, double minValue, double maxValue, params int[] dims)
            : this(flags, elemType, re, ElemMaxDims.None, dims)
        {
            // The bounds are recorded as given and are not checked against the data. They later
            // decide zero-filling in TransferToDeviceMemory and index validation in
            // CheckIndexBounds.
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        /// <summary>
        /// Allocates a matrix with no initial data. Element types without a device form stay on the
        /// host. Every other type gets a device buffer straight away, with no host copy recorded.
        /// </summary>
        public CuMatrix(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
            : this(flags, elemType, null, elemMaxDims, dims)
        {
            this.elemType = elemType;

            // QValue, String and UntypedObject elements are managed references with no device
            // layout, so the data is kept in system memory. The plain assignment drops any pinned
            // or unified bit set by the chained constructor.
            if (elemTypeId == MatrixElemTypeId.QValue || elemTypeId == MatrixElemTypeId.String || elemTypeId == MatrixElemTypeId.UntypedObject)
            {
                //! No direct GPU support: allocate in system memory
                this.flags = CuMemFlags.InSystemMemory;

                elem = CpuMgr.Allocate(elemType, numel, ElemSize);

                // QValue cells start as the scalar 0.0, so reading a fresh cell never yields a
                // null value.
                if (elemTypeId == MatrixElemTypeId.QValue)
                {
                    var cell = (QValue[])elem;
                    for (var i = 0; i < numel; i++) cell[i] = new QValue(0.0);
                }
            }
            else
            {
                //! Enforce allocation on the GPU memory
                this.flags &= ~CuMemFlags.InSystemMemory;
                // Clearing InSystemMemory means the host array is not treated as holding data, so
                // a later BeginRead copies the device contents back. The PinnedHostMem or
                // UnifiedMem bits set by the chained constructor survive and steer
                // AcquireDeviceResources.
                this.flags |= CuMemFlags.InDeviceMemory;

                ((IPinnableObject)this).AcquireDeviceResources();
            }
        }

        /// <summary>
        /// Main constructor. The data in re, or the storage the base class builds, counts as
        /// current in system memory. Allocation flags are mapped onto memory flags, and texture or
        /// forced GPU placement moves the data off the host at once.
        /// </summary>
        public CuMatrix(AllocationFlags flags, Type elemType, Array re, ElemMaxDims elemMaxDims, params int[] dims)
            : base(elemType, re, elemMaxDims, dims)
        {
            // Starts with only the host copy valid; the bits below are added to this value.
            this.flags = CuMemFlags.InSystemMemory;
            minValue = maxValue = null;
            // A single element counts as a sequence of length one, so scalar indices can use the
            // sequence slicing kernels without further setup.
            isSequence = numel == 1;

            oid = CuMgr.Engine.CreateOid();
            total_count++;

            // Because of the else, PinnedHostMem wins when both pinned and unified memory are
            // requested.
            if ((flags & AllocationFlags.PinnedHostMem) > 0)
                this.flags |= CuMemFlags.PinnedHostMem;
            else if ((flags & AllocationFlags.UnifiedMem) > 0)
                this.flags |= CuMemFlags.UnifiedMem;

            // Texture placement copies into the CUDA array, and forced GPU placement copies into
            // the device buffer. Either way DisposeCpuResources then drops the host array, which
            // it refuses to do for reference, cell, object, string and typed-object element types.
            if ((flags & AllocationFlags.TextureMem) > 0)
            {
                TransferToArrayMemory(null, false);
                DisposeCpuResources();
            }
            else if ((flags & AllocationFlags.ForceGPUTarget) > 0)
            {
                TransferToDeviceMemory(null, false);
                DisposeCpuResources();
            }
        }

        /// <summary>
        /// Adopts an existing device buffer with no host copy. Dispose frees it through the engine
        /// using this matrix's size and flags, so the buffer becomes owned by the matrix unless
        /// DetachDevicePtr is called first.
        /// </summary>
        public CuMatrix(AllocationFlags flags, Type elemType, CUdeviceptr devicePtr, params int[] dims) : base(elemType, null, ElemMaxDims.None, dims)
        {
            this.devicePtr = devicePtr;
            this.flags = CuMemFlags.InDeviceMemory;
            ref_count = 0;

            oid = CuMgr.Engine.CreateOid();
            total_count++;
        }

        /// <summary>
        /// Convenience overloads that forward with AllocationFlags.None, meaning no pinned,
        /// unified, texture or forced GPU placement.
        /// </summary>
        public CuMatrix(Type elemType, params int[] dims) : this(AllocationFlags.None, elemType, dims) { }
        public CuMatrix(Type elemType, Array re, params int[] dims) : this(AllocationFlags.None, elemType, re, dims) { }
        public CuMatrix(Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
            : this(AllocationFlags.None, elemType, elemMaxDims, dims) { }
        public CuMatrix(Type elemType, Array re, ElemMaxDims elemMaxDims, params int[] dims)
            : this(AllocationFlags.None, elemType, re, elemMaxDims, dims) { }
        public CuMatrix(Type elemType, CUdeviceptr devicePtr, params int[] dims)
            : this(AllocationFlags.None, elemType, devicePtr, dims) { }

        /// <summary>
        /// Runtime-implemented init functions
        /// </summary>
        public CuMatrix(Type elemType, int[] dims, InitFunction<QValue> f)
            : this(elemType, null, dims)
        {
            // Builds a typed default element for elemType, then binds the generic GenericInit
            // method to elemType and that element's runtime type through reflection, because both
            // types are only known at run time.
            var initializedElem = GenericTypes.Get(elemTypeId, elemType);

            var m = FastMethodInvoker.InstantiateGenericMethod(GetType(), "GenericInit", new[] { elemType, initializedElem.GetType() });

            // A fresh host array of numel elements replaces whatever the chained constructor left
            // in elem, so GenericInit writes into storage of the right size.
            elem = CpuMgr.Allocate(elemType, numel, ElemSize);

            // GenericInit receives the init function and the default element and fills the cells.
            m.Invoke(this, new object[] { f, initializedElem });
        }

        #endregion

        #region Memory access primitives

        [System.Diagnostics.DebuggerHidden]
        public override Array raw
        {
            get
            {
                // BeginRead runs first, so the returned array holds the newest data even if a
                // kernel last wrote the device copy. Writes made through the returned array change
                // no flags unless the caller also calls BeginWrite.
                BeginRead();
                return elem;
            }
        }

        /// <summary>
        /// Makes the engine's CUDA context current on the calling thread before any driver call. It
        /// then runs the base BeginRead and copies device or texture data back if either is newer
        /// than the host copy.
        /// </summary>
        public override void BeginRead()
        {
            CuMgr.Engine.MakeCurrent();
            base.BeginRead();
            TestAccess(CuMemFlags.InSystemMemory);
        }

        /// <summary>
        /// In Default mode the current contents are brought to the host first, so writing a few
        /// elements keeps the rest; other modes skip that copy. In every mode the host copy is then
        /// marked dirty. That makes the next device use copy it out, and it clears the cached
        /// bounds and, for more than one element, the sequence flag.
        /// </summary>
        public override void BeginWrite(BeginWriteModes beginWriteMode)
        {
            CuMgr.Engine.MakeCurrent();
            base.BeginWrite(beginWriteMode);
            if (beginWriteMode == BeginWriteModes.Default)
                TestAccess(CuMemFlags.InSystemMemory);

            SetDirty(CuMemFlags.DirtyInSysMem);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Bytes one element takes in the device layout, which for cell and object types differs
        /// from the managed element size.
        /// </summary>
        public override int ElemSize
        {
            get { return GetElemSizeFor(elemTypeId, elemMaxDims, elemType); }
        }

        /// <summary>
        /// Can be TRUE only for a matrix containing just a scalar when the runtime wishes to track a sequence.
        /// </summary>
        public bool IsSequence
        {
            get { return isSequence; }
        }

        public bool IsSequenceInCPUMem
        {
            get
            {
                return isSequence && (flags & CuMemFlags.InSystemMemory) > 0 && ((flags & CuMemFlags.DirtyInDevMem) == 0) && (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double || elemTypeId == MatrixElemTypeId.Int32);
            }
        }

        /// <summary>
        /// Device bytes per element for a given element type; this value sizes every device
        /// allocation, staging buffer and copy in this class.
        /// </summary>
        static unsafe int GetElemSizeFor(MatrixElemTypeId elemTypeId, ElemMaxDims elemMaxDims, Type elemType)
        {
            switch (elemTypeId)
            {
                // A nested matrix cell is a device pointer followed by one int32 per stored
                // dimension (three when no limit is given), rounded up to a multiple of the
                // pointer size. With 8-byte pointers and no limit: 8 + 3*4 = 20, then (20 + 7) &
                // ~7 = 24 bytes.
                case MatrixElemTypeId.Matrix:
                case MatrixElemTypeId.ComplexMatrix:
                    int ptrSize = sizeof(CUdeviceptr);
                    int elemObjSize = ptrSize + (elemMaxDims == ElemMaxDims.None ? 3 : (int)elemMaxDims) * 4; // dims stored on 3 * int32
                    elemObjSize = elemObjSize + ptrSize - 1 & ~(ptrSize - 1); // align on the pointer size
                    return elemObjSize;
                // Typed-object pointer cells hold only the device address of each object.
                case MatrixElemTypeId.TypedObjectPtr:
                    return Marshal.SizeOf(typeof(CUdeviceptr));
                // Typed objects are stored inline, at the marshalled size reported by their type
                // info.
                case MatrixElemTypeId.TypedObject:
                    var typeInfo = TypedObjectInfo.Get(elemType).GetTypedObjectInfo();
                    return typeInfo.marshalledSize;
                // A function-pointer cell holds the code pointer and the closure's device pointer,
                // the two fields of MarshallableFunctionPointer.
                case MatrixElemTypeId.FunctionPointer:
                    return 2 * sizeof(CUdeviceptr);
                case MatrixElemTypeId.Int32:
                    return sizeof(int);
                case MatrixElemTypeId.Single:
                    return sizeof(float);
                case MatrixElemTypeId.Double:
                    return sizeof(double);
                // String, untyped-object and RemoteObj cells are host references, sized as one
                // native pointer.
                case MatrixElemTypeId.String:
                case MatrixElemTypeId.UntypedObject:
                case MatrixElemTypeId.RemoteObj:
                    return IntPtr.Size;
            }

            // Any other element type uses its marshalled struct size.
            return Marshal.SizeOf(elemType);
        }

        #endregion

        #region CPU <-> GPU buffers

        /// <summary>
        /// Direct copy from CPU memory to the GPU buffer [SYNC * CUDA OPERATION]
        /// When 'stream==null' the synchronous version of the CUDA route will be called, otherwise an asynchronous call is started.
        /// </summary>
        public void TransferToDeviceMemory(CuStream stream, bool nocopy)
        {
            //! Source memory not allocated: possibly only texture memory allocated
            if (elem == null && (flags & CuMemFlags.InTextureMemory) == 0) return;

            // Disposal sets flags to None, so a zero flag set means the matrix has already
            // released its memory.
            if (flags == CuMemFlags.None) throw new ApplicationException("Attempt to use a DISPOSED matrix!");
            
            // The device buffer is allocated on first transfer, with the current flags, so a
            // pinned or unified request reaches the allocator.
            if (devicePtr == default(CUdeviceptr))
            {
                //! Allocate on-the-fly
                ((IPinnableObject)this).AcquireDeviceResources();
            }

            // The mask keeps four bits, and the test requires InDeviceMemory, DirtyInUnmanagedMem
            // and UnifiedMem to be set with DirtyInTextureMem clear. Unified memory is one buffer
            // seen by host and device, so the pending unmanaged write is already on the device and
            // only the dirty bits need clearing.
            if ((flags & (CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInUnmanagedMem | CuMemFlags.DirtyInTextureMem | CuMemFlags.UnifiedMem)) == (CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInUnmanagedMem | CuMemFlags.UnifiedMem))
            {
                flags &= ~(CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInUnmanagedMem);
                return;
            }

            var engine = CuMgr.Engine;

            // Takes a direct copy from the unmanaged host array when all of these hold: a copy is
            // requested, the data lies in unmanaged memory, the buffer is neither pinned-host nor
            // unified, and the elements are not reference-counted objects that need marshalling.
            // The empty completion callback is enough because the unmanaged array stays owned by
            // this matrix.
            if (!nocopy && ((byte)((IPinnableObject)this).MemFlags & (byte)CuMemFlags.InUnmanagedMemory) > 0 && ((flags & (CuMemFlags.PinnedHostMem | CuMemFlags.UnifiedMem)) == 0) && !IsElemRefCountable)
            {
                //! Matrix is in unmanaged memory and possibly dirty, but not unified, so we can directly update the device buffer

                engine.CopyHostToDevice(devicePtr, unmanagedptr, (SizeT)(numel * ElemSize), stream, (a, b) =>
                {
                    //! Don't do anything, the memory stays alive
                }, this, true);

                // Only the unmanaged dirty bit is cleared here. The method returns before the
                // general flag update at the end, so DirtyInSysMem and DirtyInDevMem keep their
                // values.
                flags &= ~CuMemFlags.DirtyInUnmanagedMem;
                flags |= CuMemFlags.InDeviceMemory;
                return;
            }

            //! The memory region is possibly dirty, so we need to update it
            base.BeginRead();

            // With nocopy nothing is copied, but the dirty bits are still cleared and
            // InDeviceMemory set below, so the device copy is flagged as current.
            if (nocopy)
            {
                //! Memory is allocated on the GPU, will be accessed afterwards: nothing to do for now
            }
            else
            {
                //! Copy in the data
                switch (elemTypeId)
                {
                    // Pointer cells are gathered into a page-locked staging buffer. Each
                    // referenced object is first sent to its own device buffer if missing or
                    // stale, then its device address is stored in slot i, and one host-to-device
                    // copy moves the whole table. The staging buffer is freed in the copy's
                    // completion callback, so an asynchronous copy on a stream does not read freed
                    // memory.
                    case MatrixElemTypeId.TypedObjectPtr:
                        {
                            //! Data access is page locked (since it's pinned): transfer to the device
                            var alloc_byte_size = Marshal.SizeOf(typeof(CUdeviceptr)) * numel;
                            // One device pointer per element: 100 cells with 8-byte pointers need
                            // 800 bytes of staging.
                            var unifiedPtr = engine.pinnedMemoryMgr.Allocate(alloc_byte_size, CuMemoryMgr.AllocationFlags.None);
                            using (var marshalledCell = new MemorySpan<CUdeviceptr>((IntPtr)unifiedPtr, numel))
                            {
                                for (var i = 0; i < numel; i++)
                                {
                                    // GetAt goes through BeginRead, so the cell references are
                                    // current on the host.
                                    var dynObj = (CuTypedObject)GetAt(i).value;
                                    if (dynObj != null)
                                    {
                                        // A child's transfer is issued on the same stream before
                                        // the table copy that refers to its address.
                                        if ((dynObj.flags & CuMemFlags.InDeviceMemory) == 0 || (dynObj.flags & CuMemFlags.DirtyInSysMem) > 0)
                                            dynObj.TransferToDeviceMemory(stream, nocopy);
                                        marshalledCell[i] = dynObj.deviceptr;
                                        dynObj.Release(); //! Otherwise link would remain => also the device pointer is transferred, so it is save to release here
                                    }
                                }

                                //! Device transfer
                                engine.CopyHostToDevice(devicePtr, marshalledCell, stream, (a, b) => engine.pinnedMemoryMgr.Free(unifiedPtr, alloc_byte_size), this, true);
                            }
                        }
                        break;
                    // Each function-pointer cell becomes a code pointer plus the closure's device
                    // pointer, or a zero closure pointer when the lambda has no closure. A null
                    // lambda throws because a kernel cannot call it.
                    case MatrixElemTypeId.FunctionPointer:
                        {
                            //! Data access is page locked (since it's pinned): transfer to the device
                            var alloc_byte_size = Marshal.SizeOf(typeof(MarshallableFunctionPointer)) * numel;
                            var unifiedPtr = engine.pinnedMemoryMgr.Allocate(alloc_byte_size, CuMemoryMgr.AllocationFlags.None);
                            using (var marshalledFnPtr = new MemorySpan<MarshallableFunctionPointer>((IntPtr)unifiedPtr, numel))
                            {
                                for (var i = 0; i < numel; i++)
                                {
                                    var lmb = (QLambdaExpression)GetAt(i).value;
                                    if (lmb == null)
                                        throw new InvalidOperationException("Null function pointers cannot be passed to __kernel__ or __device__ functions!");
                                    else marshalledFnPtr[i] = new MarshallableFunctionPointer
                                    {
                                        ptr = CuTypedObject.GetFunctionPointer(lmb),
                                        closureVars = (lmb.closure == null) ? default(CUdeviceptr) : ((CuTypedObject)lmb.closure).deviceptr
                                    };

                                    lmb.Release();
                                }

                                //! Device transfer
                                engine.CopyHostToDevice(devicePtr, marshalledFnPtr, stream, (a, b) => engine.pinnedMemoryMgr.Free(unifiedPtr, alloc_byte_size), this, true);
                            }
                        }
                        break;
                    // Nested matrices are marshalled one cell at a time. Each child is brought to
                    // its device buffer, then a MarshallableCube holding its device address and
                    // three dimensions is written at byte offset i*ElemSize; with a 24-byte
                    // element the third cell starts at byte 48. A single copy of numel*ElemSize
                    // bytes then moves the table.
                    case MatrixElemTypeId.Matrix:
                    case MatrixElemTypeId.ComplexMatrix:
                        {
                            //! Data access is page locked (since it's pinned): transfer to the device
                            var incr = ElemSize;
                            var alloc_byte_size = numel * ElemSize;
                            var unifiedPtr = engine.pinnedMemoryMgr.Allocate(alloc_byte_size + Marshal.SizeOf(typeof (MarshallableCube)), CuMemoryMgr.AllocationFlags.None);
                            var ptr = (IntPtr)unifiedPtr;
                            for (var i = 0; i < numel; i++)
                            {
                                var mx = GetAt(i);
                                var value = new MarshallableCube();
                                // Every cell must hold a matrix; an unassigned cell throws, and
                                // the table copy at the end is never reached.
                                if (mx.value == null) throw new ApplicationException("Cell matrix element has not been assigned!");
                                else
                                {
                                    // GetNonSingletonDims supplies the three dimension slots of
                                    // the cell record.
                                    var nonSingletonDims = elemTypeId == MatrixElemTypeId.Matrix ? ((Matrix)mx.value).dims.GetNonSingletonDims() : ((ComplexMatrix)mx.value).dims.GetNonSingletonDims();
                                    var elemMat = (IPinnableObject)mx.value;

                                    if ((elemMat.MemFlags & CuMemFlags.InDeviceMemory) == 0 || (elemMat.MemFlags & CuMemFlags.DirtyInSysMem) > 0)
                                        elemMat.TransferToDeviceMemory(stream, nocopy);

                                    value.ptr = ((IPinnableObject)mx.value).deviceptr;
                                    value.dim1 = nonSingletonDims[0];
                                    value.dim2 = nonSingletonDims[1];
                                    value.dim3 = nonSingletonDims[2];
                                    // Passing false means StructureToPtr frees no earlier
                                    // structure at the target; the staging memory holds none.
                                    Marshal.StructureToPtr(value, new IntPtr(ptr.ToInt64() + i * incr), false);

                                    CoreLibrary.Release(mx);
                                }
                            }

                            //! Device transfer
                            engine.CopyHostToDevice(devicePtr, ptr, (SizeT)(numel * ElemSize), stream, (a, b) => engine.pinnedMemoryMgr.Free(unifiedPtr, alloc_byte_size), this, true);
                        }
                        break;
                    // Typed objects that need marshalling are serialized one by one into pinned
                    // staging and then copied in one transfer. Typed objects without that flag
                    // take the plain copy in the default branch.
                    case MatrixElemTypeId.TypedObject:
                    {
                        var type = TypedObjectInfo.Get(elemType).GetTypedObjectInfo();

                        // Only typed objects that require marshalling are marshalled one by one here. Any
                        // other kind falls to the default path.
                        if ((type.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) > 0)
                        {
                            var cur_cpu_ptr = 0L;
                            var alloc_byte_size = type.marshalledSize * numel;
                            var unifiedPtr = engine.pinnedMemoryMgr.Allocate(alloc_byte_size, CuMemoryMgr.AllocationFlags.None);
                            using (var transferMem = new MemorySpan<byte>((IntPtr)unifiedPtr, alloc_byte_size))
                            {
                                var arr = elem;
                                for (var k = 0; k < numel; k++)
                                {
                                    var obj = arr.GetValue(k);
                                    // A null object throws before anything is marshalled for it.
                                    if (obj == null) throw new ApplicationException("Cell matrix element has not been assigned!");
                                    else
                                    {
                                        // CreateInstanceFromRaw wraps the raw element so that
                                        // MarshalObj can write its fields at the current offset.
                                        var ctypedObj = type.CreateInstanceFromRaw(obj, false);
                                        ctypedObj.MarshalObj(type, transferMem, cur_cpu_ptr, CuTypedObject.MarshalPointer, CoreLibrary.ComputationEngine);
                                    }
                                    // Objects are packed back to back: with a marshalled size of
                                    // 16 bytes, the fourth object is written at offset 48.
                                    cur_cpu_ptr += type.marshalledSize;
                                }

                                //! Device transfer
                                engine.CopyHostToDevice(devicePtr, transferMem, stream, (a, b) => engine.pinnedMemoryMgr.Free(unifiedPtr, alloc_byte_size), this, true);
                            }
                        }
                        else goto default;
                    }
                    break;
                    // Plain data picks its source in this order. A newer CUDA array refreshes the
                    // device buffer from the texture. Data held in unmanaged memory is refreshed
                    // there, and for pinned and unified buffers that memory is the device buffer.
                    // Zero bounds turn into a device memset, and a host-resident sequence is
                    // regenerated on the device. Anything else is a straight managed-to-device
                    // copy.
                    default:
                        if ((flags & CuMemFlags.DirtyInTextureMem) > 0)
                            TransferFromArrayMemory(stream);
                        else if ((flags & CuMemFlags.InUnmanagedMemory) > 0)
                            TransferToUnmanagedMemory(nocopy);
                        else if (minValue == 0.0 && maxValue == 0.0)
                            engine.ZeroMemory(devicePtr, (SizeT)(ElemSize * numel), stream, this);
                        else if (IsSequenceInCPUMem)
                        {
                            // A sequence needs only start and step from the host; the seq kernel
                            // generates the mxnumel values on the device. This also serves FakeSeq
                            // matrices, whose host array holds just two values.
                            double start, step;
                            int mxnumel;
                            FakeSeqGetRange(out start, out step, out mxnumel);

                            using (var cmd = CuMgr.CreateCommand())
                            {
                                cmd.functionInfo = CuMgr.GetCoreLibFunction("seq");
                                cmd.Stream = stream;
                                cmd.SetNumParameters(4);
                                cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                                cmd.SetParameter(1, ParamTypes.Scalar, start);
                                cmd.SetParameter(2, ParamTypes.Scalar, step);
                                cmd.SetParameter(3, ParamTypes.Int, mxnumel);
                                CheckDimensionsAndLaunch(cmd, 1, mxnumel, 1);
                            }
                        }
                        else
                        {
                            //! Copy from the managed memory to the device memory
                            engine.CopyHostToDevice(devicePtr, elem, stream, this);
                        }
                        break;
                }
            }
            
            // Every path that reaches here leaves the device copy flagged as current: the host,
            // device and texture dirty bits are cleared and InDeviceMemory is set. InSystemMemory
            // is left as it was, so an unchanged host copy stays valid alongside.
            flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInTextureMem);
            flags |= CuMemFlags.InDeviceMemory;
        }

        /// <summary>
        /// Reads the sequence parameters from the first two host elements: start is element 0 and
        /// step is element 1 minus element 0. An empty array gives start 0, and fewer than two
        /// elements give step 1. For [3, 5, ...] with 10 elements this yields start 3, step 2,
        /// count 10.
        /// </summary>
        void FakeSeqGetRange(out double start, out double step, out int count)
        {
            // LongToInt narrows numel to the int that the seq kernel and the slicing parameters
            // take.
            count = numel.LongToInt();

            switch (elemTypeId)
            {
                case MatrixElemTypeId.Single:
                {
                    var arr = this.raw_ptr<float>();
                    start = arr.Length == 0 ? 0f : arr[0];
                    step = arr.Length <= 1 ? 1f : arr[1] - arr[0];
                }break;
                case MatrixElemTypeId.Double:
                {
                    var arr = this.raw_ptr<double>(); 
                    start = arr.Length == 0 ? 0.0 : arr[0];
                    step = arr.Length <= 1 ? 1.0 : arr[1] - arr[0];
                }break;
                case MatrixElemTypeId.Int32:
                {
                    var arr = this.raw_ptr<int>();
                    start = arr.Length == 0 ? 0 : arr[0];
                    step = arr.Length <= 1 ? 1 : arr[1] - arr[0];
                }break;
                default:
                    start = elem.Length == 0 ? 0.0 : Convert.ToDouble(elem.GetValue(0));
                    step = elem.Length <= 1 ? 1.0 : Convert.ToDouble(elem.GetValue(1)) - start;
                    break;
            }
        }

        /// <summary>
        /// Maps the element type to a CUDA array channel format. Single and Double both become
        /// 32-bit float, or 16-bit half when the engine uses hardware half-float textures; every
        /// other type reports Unknown.
        /// </summary>
        internal CUArrayFormat ArrayFormat
        {
            get
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Int8:
                        return CUArrayFormat.SignedInt8;
                    case MatrixElemTypeId.Int16:
                        return CUArrayFormat.SignedInt16;
                    case MatrixElemTypeId.Int32:
                        return CUArrayFormat.SignedInt32;
                    case MatrixElemTypeId.UInt8:
                        return CUArrayFormat.UnsignedInt8;
                    case MatrixElemTypeId.UInt16:
                        return CUArrayFormat.UnsignedInt16;
                    case MatrixElemTypeId.UInt32:
                        return CUArrayFormat.UnsignedInt32;
                    case MatrixElemTypeId.Single:
                        return CuMgr.Engine.useHw16bitFloatTextures ? CUArrayFormat.HalfFloat : CUArrayFormat.Float;
                    case MatrixElemTypeId.Double:
                        return CuMgr.Engine.useHw16bitFloatTextures ? CUArrayFormat.HalfFloat : CUArrayFormat.Float;
                    default: return CUArrayFormat.Unknown;
                }
            }
        }

        /// <summary>
        /// Direct copies between linear memory and a CUDA array are taken only when the row length
        /// dim2 is a multiple of the engine's texture pitch alignment. With an alignment of 32,
        /// dim2 = 64 qualifies and dim2 = 100 does not.
        /// </summary>
        bool IsAlignedTextureSize()
        {
            return dim2 % CuMgr.Engine.texturePitchAlignment == 0;
        }

        /// <summary>
        /// Copies the device buffer into the CUDA array; AllocateArrayMemory must have run first.
        /// The copy is skipped when the array already matches and nothing is dirty, and nocopy only
        /// records that the array is in use. Aligned single-channel float data is copied by the
        /// driver; everything else goes through a core-library kernel writing via a surface.
        /// </summary>
        public void TransferToArrayMemory(CuStream stream, bool nocopy)
        {
            var engine = CuMgr.Engine;

            if (arrayPtr.Pointer == IntPtr.Zero)
                throw new InvalidOperationException("Array memory not allocated yet!");

            // No dirty copy together with InTextureMemory means the array already matches every
            // other copy.
            if ((flags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInUnmanagedMem)) == 0 &&
                (flags & CuMemFlags.InTextureMemory) > 0)
            {
                //! Memory already synchronized and the texture bound: Do nothing.
                return;
            }

            if (nocopy)
            {
                //! Memory is allocated on the GPU, will be accessed afterwards: nothing to do for now
                flags |= CuMemFlags.InTextureMemory;
                return;
            }

            var fmt = ArrayFormat;
            var incr = ElemSize;
            var cudaArray = arrayPtr;
            var devPtr = devicePtr;
            // The channel count comes from the array's own descriptor, so it reflects the
            // numChannels passed to AllocateArrayMemory.
            var nchannels = (int)engine.cuda.GetArray3DDescriptor(arrayPtr).NumChannels;

            // The copy reads from the device buffer, so host changes are pushed there first.
            TestAccess(CuMemFlags.InDeviceMemory);

            // The flags are updated before the copy is issued; on a stream, the copy may still be
            // running afterwards.
            flags &= ~CuMemFlags.DirtyInDevMem;
            flags |= CuMemFlags.InTextureMemory;

            // The driver copy needs a one-channel 32-bit layout whose rows line up with the array
            // pitch. Half-float arrays, double data, multi-channel arrays and unaligned rows go
            // through a conversion kernel instead.
            if (nchannels == 1 && fmt != CUArrayFormat.HalfFloat && elemTypeId != MatrixElemTypeId.Double && IsAlignedTextureSize())
            {
                //! NOTE: If these not not match, the memory copy will fail!
                switch (numdims)
                {
                    // CopyDeviceToArray takes no stream, so pending work on the given stream is
                    // waited for first; otherwise the copy could read the buffer before queued
                    // kernels have written it.
                    case 1:
                        if (stream != null)
                            engine.cuda.SynchronizeStream((CUstream)stream);

                        // Copies numel*ElemSize bytes to offset 0 of the array; 1000 floats give
                        // 4000 bytes.
                        engine.cuda.CopyDeviceToArray(devPtr, cudaArray, (SizeT)0, (SizeT)(uint)(numel * incr));
                        break;
                    case 2:
                        // Row-major 2-D copy: dim1 rows of dim2*ElemSize bytes each, with the
                        // source pitch equal to the row width so rows are packed. A 480×640 float
                        // matrix copies 480 rows of 2560 bytes.
                        var copyParams = new CUDAMemCpy2D()
                            {
                                dstArray = cudaArray, dstMemoryType = CUMemoryType.Array, dstXInBytes = (SizeT)0, dstY = (SizeT)0, srcDevice = devPtr, srcMemoryType = CUMemoryType.Device, srcPitch = (SizeT)(uint)(dim2 * incr),
                                srcXInBytes = (SizeT)0, srcY = (SizeT)0, Height = (SizeT)(uint)dim1, WidthInBytes = (SizeT)(uint)(dim2*incr)
                            };
                        
                        if (stream == null)
                            engine.cuda.Copy2D(copyParams);
                        else
                            engine.cuda.Copy2DAsync(copyParams, (CUstream)stream);
                        break;
                    case 3:
                        // In the 3-D layout, dim3 is the fastest axis (the row width in bytes),
                        // dim2 the height and dim1 the depth, mirroring the row-major index
                        // (m*dim2 + n)*dim3 + p used by the indexers.
                        var copyParams2 = new CUDAMemCpy3D()
                        {
                            dstArray = cudaArray, dstHeight = (SizeT)(uint)dim2, dstMemoryType = CUMemoryType.Array, dstXInBytes = (SizeT)0, dstY = (SizeT)0, dstZ = (SizeT)0, dstPitch = (SizeT)(uint)(dim3 * incr), srcDevice = devPtr,
                            srcHeight = (SizeT)(uint)dim2, srcMemoryType = CUMemoryType.Device, srcPitch = (SizeT)(uint)(dim3 * incr), srcXInBytes = (SizeT)0, srcY = (SizeT)0, srcZ = (SizeT)0, Depth = (SizeT)(uint)dim1, Height = (SizeT)(uint)dim2, WidthInBytes = (SizeT)(uint)(dim3 * incr)
                        };

                        if (stream == null)
                            engine.cuda.Copy3D(copyParams2);
                        else
                            engine.cuda.Copy3DAsync(copyParams2, (CUstream)stream);
                        break;
                }
            }
            else
            {
                //! Image with more then a single channel
                string cuKernel, surfref;

                //! Each vector component has to be processed
                var dims = new[] { this.dims[0], this.dims[1], this.dims[2] };

                // The kernel and surface follow the rank. Vectors and matrices have one variant
                // each. 3-D data with two or four channels is treated as an image whose last
                // dimension holds the channels, so the launch grid drops to dim1 × dim2 × 1; a
                // last dimension of 3 in a four-channel array picks the mat3 kernel.
                switch (numdims)
                {
                    case 1:
                        cuKernel = "copy_vectotex";
                        surfref = "surfVec";
                        goto proc;
                    case 2:
                        cuKernel = "copy_mattotex";
                        surfref = "surfMat";
                        goto proc;
                    case 3:
                        {
                            // A one-channel 3-D array is a true volume written through the cube
                            // surface; multi-channel images use the 2-D surface.
                            surfref = nchannels == 1 ? "surfCube" : "surfMat";
                            if (nchannels == 1)
                                cuKernel = "copy_cubetotex";
                            else if (nchannels == 2)
                            {
                                cuKernel = "copy_mat2totex";
                                dims = new[] { this.dims[0], this.dims[1], 1 };
                            }
                            else if (nchannels == 4)
                            {
                                cuKernel = (this.dims[2] == 3) ? "copy_mat3totex" : "copy_mat4totex";
                                dims = new[] { this.dims[0], this.dims[1], 1 };
                            }
                            else break;
                        } goto proc;
                }
                // Reached for ranks above three, or for 3-D data whose channel count is not 1, 2
                // or 4.
                throw new NotSupportedException("CopyTextureFromDevice: operation is not supported!");
// Kernel names gain suffixes: "_half" for 16-bit arrays and "_uint8" for byte data, so Single data
// with half textures uses copy_mattotex_half. Only Single and UInt8 data have kernels, so any
// other type throws here.
proc:
                if (engine.settings.UseHW16bitFloatTextures)
                    cuKernel += "_half";

                if (elemTypeId == MatrixElemTypeId.UInt8)
                    cuKernel += "_uint8";
                if (elemTypeId != MatrixElemTypeId.Single && elemTypeId != MatrixElemTypeId.UInt8)
                    throw new NotSupportedException(String.Format("CUDA array: element type {0} is currently not supported!", elemTypeId));

                // The grid extents of the first two dimensions are aligned to 16 through
                // CuMgr.Align; the real sizes reach the kernel as parameters.
                dims[0] = CuMgr.Align(dims[0], 16);
                dims[1] = CuMgr.Align(dims[1], 16);

                // The named surface reference in the core module is bound to this array before
                // launch, because the kernel writes through that surface rather than a pointer
                // parameter.
                var cuSurfref = engine.cuda.GetModuleSurface(CuMgr.CoreLib, surfref);
                engine.cuda.SetSurfaceArray(cuSurfref, arrayptr);

                using (var cmd = CuMgr.CreateCommand())
                {
                    cmd.Stream = stream;
                    cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                    // Parameters are the device pointer and one size per dimension; a vector
                    // passes numel as its single length.
                    cmd.SetNumParameters(1 + numdims);
                    cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    cmd.SetParameter(1, ParamTypes.Int, numdims == 1 ? numel.LongToInt() : this.dims[0]);
                    for (var i = 1; i < numdims; i++)
                        cmd.SetParameter(1 + i, ParamTypes.Int, this.dims[i]);

                    cmd.Launch(dims[0], dims[1], dims[2]);
                }
            }
        }

        /// <summary>
        /// Reverse of TransferToArrayMemory: copies the CUDA array back into the device buffer.
        /// Aligned single-channel float data uses a driver copy; everything else uses a kernel
        /// reading through a texture. The channel count is read only for 3-D data, and lower ranks
        /// are taken as one channel.
        /// </summary>
        void TransferFromArrayMemory(CuStream stream)
        {
            var devPtr = devicePtr;
            var fmt = ArrayFormat;
            var incr = ElemSize;
            var nchannels = numdims == 3 ? (int)CuMgr.cuda.GetArray3DDescriptor(arrayPtr).NumChannels : 1;
            var engine = CuMgr.Engine;

            // The texture dirty bit is cleared first. TransferToDeviceMemory, which calls this
            // method, sets InDeviceMemory and clears the remaining dirty bits afterwards.
            flags &= ~CuMemFlags.DirtyInTextureMem;

            // Same test and the same byte counts and layouts as the upload path, with source and
            // destination swapped.
            if (nchannels == 1 && fmt != CUArrayFormat.HalfFloat && elemTypeId != MatrixElemTypeId.Double && IsAlignedTextureSize())
            {
                switch (numdims)
                {
                    case 1:
                        CuMgr.cuda.CopyArrayToDevice(arrayPtr, devPtr, (SizeT)0, (SizeT)(uint)(numel * incr));
                        break;
                    case 2:
                        var copyParams = new CUDAMemCpy2D()
                            {
                                srcArray = arrayPtr, srcMemoryType = CUMemoryType.Array, srcXInBytes = (SizeT)0, srcY = (SizeT)0, dstDevice = devPtr, dstMemoryType = CUMemoryType.Device, dstPitch = (SizeT)(uint)(dim2 * incr),
                                dstXInBytes = (SizeT)0, dstY = (SizeT)0, Height = (SizeT)(uint)dim1, WidthInBytes = (SizeT)(uint)(dim2*incr)
                            };

                        if (stream == null)
                            CuMgr.cuda.Copy2D(copyParams);
                        else
                            CuMgr.cuda.Copy2DAsync(copyParams, (CUstream)stream);
                        break;
                    case 3:
                        var copyParams2 = new CUDAMemCpy3D()
                            {
                                srcArray = arrayPtr, srcHeight = (SizeT)(uint)dim2, srcMemoryType = CUMemoryType.Array, srcXInBytes = (SizeT)0, srcY = (SizeT)0, srcZ = (SizeT)0, srcPitch = (SizeT)(uint)(dim3*incr), dstDevice = devPtr,
                                dstHeight = (SizeT)(uint)dim2, dstMemoryType = CUMemoryType.Device, dstPitch = (SizeT)(uint)(dim3*incr), dstXInBytes = (SizeT)0, dstY = (SizeT)0, dstZ = (SizeT)0, Depth = (SizeT)(uint)dim1,
                                Height = (SizeT)(uint)dim2, WidthInBytes = (SizeT)(uint)(dim3*incr)
                            };

                        if (stream == null)
                            CuMgr.cuda.Copy3D(copyParams2);
                        else
                            CuMgr.cuda.Copy3DAsync(copyParams2, (CUstream)stream);
                        break;
                }
            }
            else
            {
                string cuKernel, texref;
                var dims = new[] { this.dims[0], this.dims[1], this.dims[2] };

                // Kernel and texture reference follow the same rank and channel rules as the
                // surface upload, with texMat2 and texMat4 used for two- and four-channel images.
                switch (numdims)
                {
                    case 1:
                        cuKernel = "copy_textovec";
                        texref = "texVec";
                        goto proc;
                    case 2:
                        cuKernel = "copy_textomat";
                        texref = "texMat";
                        goto proc;
                    case 3:
                        if (nchannels == 1)
                        {
                            cuKernel = "copy_textocube";
                            texref = "texCube";
                        }
                        else if (nchannels == 2)
                        {
                            cuKernel = "copy_textomat2";
                            texref = "texMat2";
                            dims = new[] { this.dims[0], this.dims[1], 1 };
                        }
                        else if (nchannels == 4)
                        {
                            cuKernel = (this.dims[2] == 3) ? "copy_textomat3" : "copy_textomat4";
                            texref = "texMat4";
                            dims = new[] { this.dims[0], this.dims[1], 1 };
                        }
                        else break;
                        goto proc;
                }
                // Reached for ranks above three, or for 3-D data with an unsupported channel
                // count.
                throw new NotSupportedException("CopyTextureToDevice: operation is not supported!");
proc:
                dims[0] = CuMgr.Align(dims[0], 16);
                dims[1] = CuMgr.Align(dims[1], 16);

                //! Set the texture parameters for the texture that we are using 
                var cuTex = engine.cuda.GetModuleTexture(CuMgr.CoreLib, texref);
                // Point filtering and border addressing on all three axes return exact element
                // values, never interpolated or wrapped, and zero outside the array. Flags 0 leave
                // coordinates unnormalized, so the kernel addresses texels by index.
                engine.cuda.SetTextureFilterMode(cuTex, CUFilterMode.Point);
                engine.cuda.SetTextureAddressMode(cuTex, 0, CUAddressMode.Border);
                engine.cuda.SetTextureAddressMode(cuTex, 1, CUAddressMode.Border);
                engine.cuda.SetTextureAddressMode(cuTex, 2, CUAddressMode.Border);
                engine.cuda.SetTextureFlags(cuTex, 0);

                // The texture's format and channel count must describe the array, so they come
                // from ArrayFormat and the array descriptor.
                engine.cuda.SetTextureFormat(cuTex, fmt, nchannels);
                engine.cuda.SetTextureArray(cuTex, arrayptr);

                using (var cmd = CuMgr.CreateCommand())
                {
                    cmd.Stream = stream;
                    cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                    cmd.SetNumParameters(1 + numdims);
                    cmd.SetParameter(0, ParamTypes.IntPtr, devPtr);
                    cmd.SetParameter(1, ParamTypes.Int, numdims == 1 ? numel.LongToInt() : this.dims[0]);
                    for (var i = 1; i < numdims; i++)
                        cmd.SetParameter(1 + i, ParamTypes.Int, this.dims[i]);

                    cmd.Launch(dims[0], dims[1], dims[2]);
                }
            }
        }

        /// <summary>
        /// Creates the CUDA array for this matrix's shape with the given channel count. For 3-D
        /// data, an existing array with a different channel count is freed and rebuilt. For other
        /// ranks an existing array is kept as it is, and no rank reallocates when the shape
        /// changes.
        /// </summary>
        public void AllocateArrayMemory(int numChannels)
        {
            var fmt = ArrayFormat;

            if (numdims == 3 && arrayPtr.Pointer != IntPtr.Zero)
            {
                //! Check if the number of channels is the same - if not reallocate
                if ((long)CuMgr.cuda.GetArray3DDescriptor(arrayPtr).NumChannels != numChannels)
                {
                    // The texture memory manager frees the array, and the handle is reset so the
                    // allocation test below runs.
                    CuMgr.Engine.textureMemoryMgr.FreeArray(arrayPtr, numdims);
                    arrayPtr = default(CUarray);
                }
            }

            if (arrayPtr.Pointer == IntPtr.Zero)
            {
                //! Allocate if not allocated or not matching the number of channels
                //! NOTE: Textures are not resizable at the moment, so if resize occurs, they have to be recreated

                arrayPtr = CuMgr.Engine.textureMemoryMgr.CreateArray(fmt, numdims, dim1, dim2, dim3, numChannels);
            }
        }

        /// <summary>
        /// This function is used to update device pointers in the host memory after a device function, which wrote device pointers to global memory was launched
        /// </summary>
        /// <param name="objectPtrs"></param>
        void UpdatePtrsFromDeviceMemory(CUdeviceptr[] objectPtrs)
        {
            //! Validate all the objectptrs here - they should match the device pointers of allocated objects
            var newElem = GenericTypes.NewArray(elemType, numel);

            // Rebuilds the host cell array after a kernel wrote object pointers to device memory.
            // Each nonzero pointer is mapped back to its owning object through CuPin.GetOwner,
            // stored at the same index and given a reference. The new references are taken before
            // the old array's references are released, so an object present in both arrays never
            // drops to zero in between.
            for (var i = 0; i < numel; i++)
            {
                // A zero pointer leaves the cell null.
                if (objectPtrs[i] != default(CUdeviceptr))
                {
                    var obj = CuPin.GetOwner(objectPtrs[i]);

                    if (obj == null)
                    {
                        // On a disposed matrix an unknown pointer is skipped; on a live one it
                        // throws, because the cell cannot be mapped to any object.
                        if (flags == CuMemFlags.None) continue;
                        else throw new ApplicationException("Invalid pointer operation in device memory: the kernel function wrote a pointer value to memory that Quasar could not validate.");
                    }

                    newElem.SetValue(obj, i);
                    obj.Addref();
                }
            }

            // The old array is released element by element, leaving non-pinnable entries alone.
            if(elem != null)
            {
                var objects = (object[]) elem;
                for (var i = 0; i < numel; i++)
                    if(objects[i] is IPinnableObject)
                        ((IPinnableObject)objects[i]).Release();
            }
            
            elem = newElem;
        }

        /// <summary>
        /// See <see cref="IPinnableObject"/>. Brings the device data back to system memory:
        /// pinned-host and unified buffers are shared with the host and only synchronized, other
        /// buffers are copied. Cells holding objects keep their host references; the objects'
        /// own device data is brought back one by one.
        /// </summary>
        void IPinnableObject.TransferToSystemMemory(CuStream stream)
        {
            // Cell and object matrices keep their host references, so only the children are
            // refreshed: each child with a newer device copy brings its own data back.
            if (IsElemRefCountable)
            {
                for (long i = 0; elem != null && i < elem.LongLength; i++)
                {
                    var obj = elem.GetValue(i) as IPinnableObject;
                    if (obj != null && (obj.MemFlags & CuMemFlags.DirtyInDevMem) > 0)
                        obj.TransferToSystemMemory(stream);
                }
            }
            else
            {
                // The host array may have been dropped by DisposeCpuResources, so it is
                // reallocated before the copy.
                if (elem == null)
                    elem = CpuMgr.Allocate(elemType, numel, ElemSize);
                // Pinned-host and unified buffers are also reachable from the host, so
                // TransferToManagedMemory waits for the device and copies from that shared memory.
                // Other buffers take a device-to-host copy.
                if ((flags & (CuMemFlags.PinnedHostMem | CuMemFlags.UnifiedMem)) > 0)
                    TransferToManagedMemory(stream);
                else
                    CuMgr.Engine.CopyDeviceToHost(devicePtr, elem);
            }

            // TransferToManagedMemory sets DirtyInSysMem, so this clear must come after it;
            // otherwise the freshly read host copy would be pushed back to the device on next use.
            flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
            flags |= CuMemFlags.InSystemMemory;
        }


        /// <summary>
        /// Called by the command layer when a command pins or unpins this matrix. Pinning sets
        /// PinnedInDevMem and ensures a device buffer exists; unpinning only clears the bit. Cell
        /// matrices enqueue their children, and function-pointer matrices enqueue their closures,
        /// on pinQ so that the caller pins them too.
        /// </summary>
        void IPinnableObject.OnPinnedStateChanged(CuCommand cmd, Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            var flag = pinned ? CuMemFlags.PinnedInDevMem : CuMemFlags.None;

            // An unchanged state returns early, so repeated pins do not enqueue the children
            // twice.
            if ((flags & CuMemFlags.PinnedInDevMem) == flag) return;

            this.flags &= ~CuMemFlags.PinnedInDevMem;
            this.flags |= flag;

            //! NOTE: The device memory is not really deallocated when unpinned until it is really necessary by the memory allocator
            if ((flags & CuMemFlags.PinnedInDevMem) > 0)
            {
                if (devicePtr == default(CUdeviceptr))
                {
                    ((IPinnableObject)this).AcquireDeviceResources();
                }
            }

            //! A cell-type matrix was pinned: recursively pin all the referenced matrix (if any)
            switch (elemTypeId)
            {
                case MatrixElemTypeId.TypedObjectPtr:
                case MatrixElemTypeId.Matrix:
                case MatrixElemTypeId.ComplexMatrix:
                    {
                        // Pinning first syncs the host cells, because the children are read from
                        // elem; unpinning reads elem as it stands.
                        if (pinned) BeginRead(); //! Ensure the data is marshalled back to the unmanaged memory so we can actually pin the objects

                        // For these three element ids elem holds pinnable objects; null cells are
                        // skipped.
                        var typedObjPtr = (IPinnableObject[])elem;
                        for (var i = 0; i < numel; i++)
                        {
                            var mx = typedObjPtr[i];
                            if (mx != null)
                                pinQ.Enqueue(mx);
                        }
                    }break;
                case MatrixElemTypeId.FunctionPointer:
                    {
                        // Function-pointer matrices sync the host array whether pinning or
                        // unpinning, then queue each lambda's closure when it is pinnable.
                        BeginRead();

                        var fnPtr = (QLambdaExpression[]) elem;
                        for(var i=0;i<numel;i++)
                        {
                            var elemFn = fnPtr[i];
                            var elemFnClosure = elemFn == null ? null : elemFn.closure as IPinnableObject;
                            if (elemFnClosure != null)
                                pinQ.Enqueue(elemFnClosure);
                        }
                    }break;
            }
        }

        /// <summary>
        /// Brings each requested copy up to date. The device copy is refreshed when missing or when
        /// the host or texture was written after it, the host copy when missing or when the device
        /// or texture was written after it, and the texture array likewise. For example, after a
        /// kernel marks DirtyInDevMem, BeginRead arrives here with InSystemMemory and copies the
        /// data back.
        /// </summary>
        internal void TestAccess(CuMemFlags access)
        {
            if ((access & CuMemFlags.InDeviceMemory) != 0)
            {
                // Touch tells the engine the device buffer is in use before the transfer check.
                CuMgr.Engine.Touch(devicePtr);

                if ((flags & CuMemFlags.InDeviceMemory) == 0 ||
                    (flags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInTextureMem)) != 0)
                    TransferToDeviceMemory(null, false);
            }

            if ((access & CuMemFlags.InSystemMemory) != 0)
            {
                if ((flags & CuMemFlags.InSystemMemory) == 0 ||
                    (flags & (CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInTextureMem)) != 0)
                    ((IPinnableObject)this).TransferToSystemMemory(null);
            }

            if ((access & CuMemFlags.InTextureMemory) != 0)
            {
                if ((flags & CuMemFlags.InTextureMemory) == 0 ||
                    (flags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem)) != 0)
                    TransferToArrayMemory(null, false);
            }
        }

        /// <summary>
        /// Records that one copy was written. Besides setting the dirty bit, it widens the mark for
        /// shared pinned-host buffers, lets a texture write cancel device dirtiness, and forgets
        /// the cached bounds and, for more than one element, the sequence flag.
        /// </summary>
        internal void SetDirty(CuMemFlags dirty)
        {
            if (dirty == CuMemFlags.DirtyInDevMem && (flags & CuMemFlags.InDeviceMemory) == 0)
            {
                //! This could get really hazardous: if memory are marked as dirty in device memory, but the memory is not allocated there, it may happen that writes occur to undefined memory areas
                return;
            }
            // With pinned host memory the unmanaged array and the device buffer are the same
            // bytes, so a write to either marks both.
            if ((flags & CuMemFlags.PinnedHostMem) > 0 && ((dirty & (CuMemFlags.DirtyInUnmanagedMem | CuMemFlags.DirtyInDevMem)) > 0))
            {
                dirty |= CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInUnmanagedMem;
            }
            // A texture write supersedes a pending device write. When the array is not in use the
            // method returns at once, before the bounds are touched.
            if (dirty == CuMemFlags.DirtyInTextureMem)
            {
                flags &= ~CuMemFlags.DirtyInDevMem;

                //! If the memory is not in texture memory, it has already been unbound in TransferToDeviceMemory
                if ((flags & CuMemFlags.InTextureMemory) == 0) return; 
            }

            // Any recorded write may change values, so the cached bounds are dropped. A single
            // element keeps its sequence flag, because a length-one sequence has no step to break.
            if ((dirty & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInTextureMem | CuMemFlags.DirtyInUnmanagedMem)) != 0)
            {
                //! Modification destroys the min-max and sequence properties
                minValue = null;
                maxValue = null;
                if (numel > 1) isSequence = false;
            }
            
            flags |= dirty;
        }

        public CUdeviceptr deviceptr
        {
            // Returns the raw handle without any transfer; its contents are current only when the
            // flags say so.
            get { return devicePtr; }
        }

        public CUarray arrayptr
        {
            get { return arrayPtr; }
        }

        /// <summary>
        /// This function is not stable, can only be used for a matrix which is known to be on a device and will not be deallocated, since it accesses the raw device pointer, which will
        /// become invalid after memory relocation.
        /// </summary>
        public void DetachDevicePtr()
        {
            // Forgets the device buffer without freeing it, so Dispose and DisposeDeviceResources
            // skip it and the buffer's owner stays responsible for it. The next device access
            // allocates a new buffer.
            flags &= ~CuMemFlags.InDeviceMemory;
            devicePtr = default(CUdeviceptr);
        }

        #endregion

        #region Element access

        /// <summary>
        /// Linear element access, converted to and from double; the getter syncs the host copy, and
        /// the setter calls BeginWrite before storing.
        /// </summary>
        public double this[int n] 
        {
            get { BeginRead(); return Convert.ToDouble(elem.GetValue(n)); }
            set { BeginWrite(); elem.SetValue(Convert.ChangeType(value, elemType), n); }
        }

        /// <summary>
        /// Row-major index m*dim2 + n: with dim2 = 4, element [2, 3] is at 11.
        /// </summary>
        public double this[int m, int n]
        {
            get { BeginRead(); return Convert.ToDouble(elem.GetValue(m * dim2 + n)); }
            set { BeginWrite(); elem.SetValue(Convert.ChangeType(value, elemType), m * dim2 + n); }
        }

        /// <summary>
        /// Row-major 3-D index (m*dim2 + n)*dim3 + p: in a 2×3×4 matrix, [1, 2, 3] is at (3 + 2)*4
        /// + 3 = 23.
        /// </summary>
        public double this[int m, int n, int p]
        {
            get { BeginRead(); return Convert.ToDouble(elem.GetValue((m * dim2 + n) * dim3 + p)); }
            set { BeginWrite(); elem.SetValue(Convert.ChangeType(value, elemType), (m * dim2 + n) * dim3 + p); }
        }

        /// <summary>
        /// Syncs the host copy before the base class reads the cell.
        /// </summary>
        public override QValue GetAt(int n)
        {
            BeginRead();
            return base.GetAt(n);
        }

        /// <summary>
        /// BeginWrite syncs the host copy and marks it; the SetDirty after the write repeats the
        /// mark once the value is stored.
        /// </summary>
        public override void SetAt(int n, QValue value)
        {
            BeginWrite();
            base.SetAt(n, value);

            SetDirty(CuMemFlags.DirtyInSysMem);
        }

        #endregion

        #region Quasar runtime implementation

        /// <summary>
        /// Negation reuses the reverse scalar subtraction with 0, computing 0 - x without a
        /// separate kernel.
        /// </summary>
        public static CuMatrix operator -(CuMatrix x)
        {
            return CuBinaryOperation(x, 0.0, "subtractscalarrev", typeof(RevSubtract<,>));
        }

        #region Matrix-matrix operations

        /// <summary>
        /// Each element-wise operator passes a core-library kernel name for the GPU path and the
        /// generic operation type for the CPU fallback; the two operands must have compatible
        /// dimensions.
        /// </summary>
        public static CuMatrix operator +(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwiseadd", typeof(Add<,>));
        }

        public static CuMatrix operator -(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwisesubtract", typeof(Subtract<,>));
        }

        /// <summary>
        /// Pointwise multiplication - a.*b
        /// </summary>
        public static CuMatrix operator *(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwisemultiply", typeof(Mul<,>));
        }

        public static CuMatrix operator /(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwisedivide", typeof(Divide<,>));
        }

        public static CuMatrix operator ^(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwisepow", typeof(Pow<,>));
        }

        #endregion

        #region Matrix-constant and constant-matrix operations

        /// <summary>
        /// Matrix-scalar forms use the *scalar kernels, which receive b as a scalar parameter.
        /// </summary>
        public static CuMatrix operator +(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "addscalar", typeof(Add<,>));
        }

        public static CuMatrix operator -(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "subtractscalar", typeof(Subtract<,>));
        }

        /// <summary>
        /// Scalar-first forms keep the matrix as the first argument and select the reversed kernel,
        /// so b - a runs as subtractscalarrev on a.
        /// </summary>
        public static CuMatrix operator -(double b, CuMatrix a)
        {
            return CuBinaryOperation(a, b, "subtractscalarrev", typeof(RevSubtract<,>));
        }

        public static CuMatrix operator *(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "multiplyscalar", typeof(Mul<,>));
        }

        public static CuMatrix operator /(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "dividescalar", typeof(Divide<,>));
        }

        public static CuMatrix operator /(double b, CuMatrix a)
        {
            return CuBinaryOperation(a, b, "dividescalarrev", typeof(RevDivide<,>));
        }

        public static CuMatrix operator ^(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "powscalar", typeof(Pow<,>));
        }

        public static CuMatrix operator ^(double b, CuMatrix a)
        {
            return CuBinaryOperation(a, b, "powscalarrev", typeof(RevPow<,>));
        }

        /// <summary>
        /// Logical operators follow the same routing through kernels and the LogAnd and LogOr
        /// operation types.
        /// </summary>
        public static CuMatrix operator &(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "logandscalar", typeof(LogAnd<,>));
        }

        public static CuMatrix operator |(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "logorscalar", typeof(LogOr<,>));
        }

        public static CuMatrix operator &(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwiselogand", typeof(LogAnd<,>));
        }

        public static CuMatrix operator |(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "pointwiselogor", typeof(LogOr<,>));
        }

        /// <summary>
        /// Logical not is unary; the 0.0 operand only fills the scalar slot of the shared call.
        /// </summary>
        public static CuMatrix operator !(CuMatrix a)
        {
            return CuBinaryOperation(a, 0.0, "pointwiselognot", typeof(LogNot<,>));
        }

        #endregion

        #region Matrix-complex const operations

        /// <summary>
        /// A complex scalar turns a real matrix into a CuComplexMatrix through the rc* kernels; the
        /// reversed cr* kernels handle the complex-first forms.
        /// </summary>
        public static CuComplexMatrix operator +(CuMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "rcaddscalar", typeof(Add<,>));
        }

        public static CuComplexMatrix operator -(CuMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "rcsubtractscalar", typeof(Subtract<,>));
        }

        public static CuComplexMatrix operator *(CuMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "rcmultiplyscalar", typeof(Mul<,>));
        }

        public static CuComplexMatrix operator /(CuMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "rcdividescalar", typeof(Divide<,>));
        }

        public static CuComplexMatrix operator ^(CuMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "rcpowscalar", typeof(Pow<,>));
        }

        public static CuComplexMatrix operator -(Complex b, CuMatrix a)
        {
            return CuBinaryOperation(a, b, "crsubtractscalarrev", typeof(RevSubtract<,>));
        }

        public static CuComplexMatrix operator /(Complex b, CuMatrix a)
        {
            return CuBinaryOperation(a, b, "crdividescalarrev", typeof(RevDivide<,>));
        }

        public static CuComplexMatrix operator ^(Complex b, CuMatrix a)
        {
            return CuBinaryOperation(a, b, "crpowscalarrev", typeof(RevPow<,>));
        }

        #endregion

        #region Inplace matrix-matrix binary operations

        /// <summary>
        /// In-place forms cast b to CuMatrix, so another matrix class throws InvalidCastException.
        /// On the GPU path the result is this matrix with an extra reference.
        /// </summary>
        public override Matrix inplace_Add(Matrix b)
        {
            return CuBinaryOperationInplace(this, (CuMatrix)b, "pointwiseadd", typeof(Add<,>));
        }

        public override Matrix inplace_Subtract(Matrix b)
        {
            return CuBinaryOperationInplace(this, (CuMatrix)b, "pointwisesubtract", typeof(Subtract<,>));
        }

        /// <summary>
        /// Pointwise multiplication - a.*b
        /// </summary>
        public override Matrix inplace_Multiply(Matrix b)
        {
            return CuBinaryOperationInplace(this, (CuMatrix)b, "pointwisemultiply", typeof(Mul<,>));
        }

        public override Matrix inplace_Divide(Matrix b)
        {
            return CuBinaryOperationInplace(this, (CuMatrix)b, "pointwisedivide", typeof(Divide<,>));
        }

        public override Matrix inplace_PointwisePow(Matrix b)
        {
            return CuBinaryOperationInplace(this, (CuMatrix)b, "pointwisepow", typeof(Pow<,>));
        }

        #endregion

        #region Inplace matrix-constant binary operations

        /// <summary>
        /// Scalar in-place forms write the kernel output back into the input buffer.
        /// </summary>
        public override Matrix inplace_Add(double b)
        {
            return CuBinaryOperationInplace(this, b, "addscalar", typeof(Add<,>));
        }

        public override Matrix inplace_Subtract(double b)
        {
            return CuBinaryOperationInplace(this, b, "subtractscalar", typeof(Subtract<,>));
        }

        public override Matrix inplace_Multiply(double b)
        {
            return CuBinaryOperationInplace(this, b, "multiplyscalar", typeof(Mul<,>));
        }

        public override Matrix inplace_Divide(double b)
        {
            return CuBinaryOperationInplace(this, b, "dividescalar", typeof(Divide<,>));
        }

        public override Matrix inplace_PointwisePow(double b)
        {
            return CuBinaryOperationInplace(this, b, "powscalar", typeof(Pow<,>));
        }

        #endregion

        #region Relational operators

        /// <summary>
        /// Relational results come from two kernels, less and le, plus their scalar variants. a
        /// &gt; b is evaluated as b &lt; a, and a &gt;= b as b &lt;= a, by swapping the operands.
        /// </summary>
        public static CuMatrix operator <(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "less", typeof(Less<,>));
        }

        public static CuMatrix operator <(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "lessscalar", typeof(Less<,>));
        }

        /// <summary>
        /// With the scalar on the left, a &lt; b equals b &gt; a, so the lessscalarrev kernel runs
        /// on b, with Greater as the CPU counterpart.
        /// </summary>
        public static CuMatrix operator <(double a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "lessscalarrev", typeof(Greater<,>));
        }

        public static CuMatrix operator <=(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "le", typeof(Le<,>));
        }

        public static CuMatrix operator <=(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "lescalar", typeof(Le<,>));
        }

        public static CuMatrix operator <=(double a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "lescalarrev", typeof(Ge<,>));
        }

        public static CuMatrix operator >(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "less", typeof(Less<,>));
        }

        /// <summary>
        /// a &gt; scalar is scalar &lt; a, the same lessscalarrev kernel used for scalar &lt;
        /// matrix.
        /// </summary>
        public static CuMatrix operator >(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "lessscalarrev", typeof(Greater<,>));
        }

        /// <summary>
        /// scalar &gt; matrix becomes matrix &lt; scalar.
        /// </summary>
        public static CuMatrix operator >(double a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "lessscalar", typeof(Less<,>));
        }

        public static CuMatrix operator >=(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "le", typeof(Le<,>));
        }

        /// <summary>
        /// a &gt;= scalar is scalar &lt;= a, handled by lescalarrev.
        /// </summary>
        public static CuMatrix operator >=(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "lescalarrev", typeof(Ge<,>));
        }

        /// <summary>
        /// scalar &gt;= matrix becomes matrix &lt;= scalar.
        /// </summary>
        public static CuMatrix operator >=(double a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "lescalar", typeof(Le<,>));
        }

        public static CuMatrix Eq(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "equal", typeof(Equal<,>));
        }

        public static CuMatrix Eq(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "equalscalar", typeof(Equal<,>));
        }

        /// <summary>
        /// Equality is symmetric, so the scalar-first form swaps operands and reuses equalscalar;
        /// Neq does the same with notequalscalar.
        /// </summary>
        public static CuMatrix Eq(double a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "equalscalar", typeof(Equal<,>));
        }

        public static CuMatrix Neq(CuMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "notequal", typeof(NotEqual<,>));
        }

        public static CuMatrix Neq(CuMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "notequalscalar", typeof(NotEqual<,>));
        }

        public static CuMatrix Neq(double a, CuMatrix b)
        {
            return CuBinaryOperation(b, a, "notequalscalar", typeof(NotEqual<,>));
        }

        #endregion

        /// <summary>
        /// Calculates the elementwise binary operation over matrices a and b
        /// </summary>
        /// <param name="a">Input matrix a</param>
        /// <param name="b">Input matrix b</param>
        /// <param name="functionName">Function name of the CUDA elementwise operation</param>
        /// <param name="operation">Quasar runtime implementation for the operation</param>
        /// <returns>The resulting matrix.</returns>
        internal static CuMatrix CuBinaryOperation(CuMatrix a, CuMatrix b, string functionName, Type operation)
        {
            // The dimension check comes first, so both the GPU and the CPU paths see compatible
            // operands.
            CheckCompatibleDimensions(a, b);

            // The GPU path is taken when any of these holds: there is no CPU operation, the matrix
            // is large enough for device memory, or at least one operand has no host copy (the AND
            // of both flag sets lacks InSystemMemory). The last case avoids copying that operand
            // back.
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || ((a.flags & b.flags) & CuMemFlags.InSystemMemory) == 0) //! Right hand side not allocated in system memory
            {
                // Empty matrices, and element types other than float and double, use the CPU path.
                if (a.numel <= 0 || ((a.elemTypeId != MatrixElemTypeId.Single && a.elemTypeId != MatrixElemTypeId.Double)) || (b.elemTypeId != MatrixElemTypeId.Single && b.elemTypeId != MatrixElemTypeId.Double))
                    goto stdway;

                //! Special case: anything goes but cell arrays
                var skipk = CoreUtils.Prod(a.dims.Skip(1));
                // The kernels see every operand as a dim1 × skipk matrix, skipk being the product
                // of the other dimensions, so a 100×200×3 input runs as 100 × 600. The result is
                // allocated on the device with a's type and shape.
                var gpuResult = new CuMatrix(a.elemType, a.dims);

                //! NOTE: If one matrix is array type, but contains no elements, we can safely skip calculation.
                if (skipk > 0)
                {
                    // Inputs are pinned for reading, and the result is pinned with true, as every
                    // kernel output in this class is.
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(a), CuPin.Get(b)))
                    {
                        cmd.Add(CuPin.Get(gpuResult, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        cmd.SetNumParameters(5);
                        cmd.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                        cmd.SetParameter(2, ParamTypes.IntPtr, gpuResult.devicePtr);
                        cmd.SetParameter(3, ParamTypes.Int, a.dim1);
                        cmd.SetParameter(4, ParamTypes.Int, skipk);

                        CheckDimensionsAndLaunch(cmd, a.dim1, skipk, 1);
                    }
                }

                // When skipk is zero no kernel runs, and the empty result is returned as
                // allocated.
                return gpuResult;
            }

// CPU path: both operands are synced to the host and the base binary_op computes the result. Its
// array is wrapped in a new CuMatrix with a's dimensions, which starts out in system memory.
stdway: 
            //! transfer b to CPU memory
            a.BeginRead();
            b.BeginRead();
            var r = Matrix.binary_op(a, b, operation);
            return new CuMatrix(r.elemType, r.raw, a.dims);
        }

        /// <summary>
        /// Calculates the elementwise binary operation over matrices a and b
        /// </summary>
        /// <param name="a">Input matrix a</param>
        /// <param name="b">Input matrix b</param>
        /// <param name="functionName">Function name of the CUDA elementwise operation</param>
        /// <param name="operation">Quasar runtime implementation for the operation</param>
        /// <returns>The resulting matrix.</returns>
        internal static CuMatrix CuBinaryOperation(CuMatrix a, double b, string functionName, Type operation)
        {

            // Same routing as the matrix-matrix version, with b passed as a kernel scalar; only
            // a's host copy is tested.
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || ((a.flags & CuMemFlags.InSystemMemory) == 0)) //! Right hand side not allocated in system memory
            {
                if (a.numel <= 0 || ((a.elemTypeId != MatrixElemTypeId.Single && a.elemTypeId != MatrixElemTypeId.Double)))
                    goto stdway;

                //! Special case: anything goes but cell arrays
                var skipk = CoreUtils.Prod(a.dims.Skip(1));
                var gpuResult = new CuMatrix(a.elemType, a.dims);

                //! NOTE: If one matrix is array type, but contains no elements, we can safely skip calculation.
                if (skipk > 0)
                {
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(a)))
                    {
                        cmd.Add(CuPin.Get(gpuResult, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        cmd.SetNumParameters(5);
                        cmd.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(1, ParamTypes.Scalar, b);
                        cmd.SetParameter(2, ParamTypes.IntPtr, gpuResult.devicePtr);
                        cmd.SetParameter(3, ParamTypes.Int, a.dim1);
                        cmd.SetParameter(4, ParamTypes.Int, skipk);

                        CheckDimensionsAndLaunch(cmd, a.dim1, skipk, 1);
                    }
                }

                return gpuResult;
            }

stdway:
            //! transfer b to CPU memory
            a.BeginRead();
            var r = Matrix.binary_op(a, b, operation);
            return new CuMatrix(r.elemType, r.raw, a.dims);
        }

        /// <summary>
        /// Returns the complex type matching a real element type: float pairs with FltComplex and
        /// double with Complex; anything else throws NotSupportedException.
        /// </summary>
        private static Type GetComplexType(Type elemType)
        {
            switch(Type.GetTypeCode(elemType))
            {
                case TypeCode.Single:
                    return typeof (FltComplex);
                case TypeCode.Double:
                    return typeof (Complex);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Complex-scalar version. The result is a CuComplexMatrix whose element type is the
        /// complex counterpart of a's, so float data gives FltComplex.
        /// </summary>
        internal static CuComplexMatrix CuBinaryOperation(CuMatrix a, Complex b, string functionName, Type operation)
        {
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || ((a.flags & CuMemFlags.InSystemMemory) == 0)) //! Right hand side not allocated in system memory
            {
                if (a.numel <= 0 || ((a.elemTypeId != MatrixElemTypeId.Single && a.elemTypeId != MatrixElemTypeId.Double)))
                    goto stdway;

                //! Special case: anything goes but cell arrays
                var skipk = CoreUtils.Prod(a.dims.Skip(1));
                var gpuResult = new CuComplexMatrix(GetComplexType(a.elemType), a.dims);

                //! NOTE: If one matrix is array type, but contains no elements, we can safely skip calculation.
                if (skipk > 0)
                {
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(a)))
                    {
                        cmd.Add(CuPin.Get(gpuResult, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        cmd.SetNumParameters(5);
                        cmd.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(1, ParamTypes.Complex, b);
                        cmd.SetParameter(2, ParamTypes.IntPtr, gpuResult.deviceptr);
                        cmd.SetParameter(3, ParamTypes.Int, a.dim1);
                        cmd.SetParameter(4, ParamTypes.Int, skipk);

                        CheckDimensionsAndLaunch(cmd, a.dim1, skipk, 1);
                    }
                }

                return gpuResult;
            }

stdway:
            //! transfer b to CPU memory
            a.BeginRead();
            var r = Matrix.binary_op(a, b, operation);
            return new CuComplexMatrix(r.raw, r.dims);
        }

        /// <summary>
        /// In-place scalar operation: the kernel reads and writes a's own buffer, with a pinned as
        /// the output.
        /// </summary>
        internal static CuMatrix CuBinaryOperationInplace(CuMatrix a, double b, string functionName, Type operation)
        {
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || ((a.flags & CuMemFlags.InSystemMemory) == 0)) //! Right hand side not allocated in system memory
            {
                if (a.numel <= 0 || ((a.elemTypeId != MatrixElemTypeId.Single && a.elemTypeId != MatrixElemTypeId.Double)))
                    goto stdway;

                //! Special case: anything goes but cell arrays
                var skipk = CoreUtils.Prod(a.dims.Skip(1));

                if (skipk > 0)
                {
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(a, true)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        cmd.SetNumParameters(5);
                        cmd.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(1, ParamTypes.Scalar, b);
                        cmd.SetParameter(2, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(3, ParamTypes.Int, a.dim1);
                        cmd.SetParameter(4, ParamTypes.Int, skipk);

                        CheckDimensionsAndLaunch(cmd, a.dim1, skipk, 1);
                    }
                }

                // The returned value is a itself, so it gains a reference and the caller holds an
                // owned reference, as it would for a newly allocated result.
                a.Addref(); return a;
            }

// CPU path: a is prepared for writing on the host before the base in-place operation changes it.
stdway:
            a.BeginWrite();
            return (CuMatrix)Matrix.binary_op_inplace(a, b, operation);
        }

        /// <summary>
        /// Matrix-matrix in-place form. It has no separate empty-matrix test, but k = 0 still skips
        /// the launch.
        /// </summary>
        internal static CuMatrix CuBinaryOperationInplace(CuMatrix a, CuMatrix b, string functionName, Type operation)
        {
            CheckCompatibleDimensions(a, b);

            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || ((a.flags & b.flags) & CuMemFlags.InSystemMemory) == 0) //! Right hand side not allocated in system memory
            {
                if ((a.elemTypeId != MatrixElemTypeId.Single && a.elemTypeId != MatrixElemTypeId.Double) || (b.elemTypeId != MatrixElemTypeId.Single && b.elemTypeId != MatrixElemTypeId.Double))
                    goto stdway;

                //! Special case: anything goes but cell arrays
                var k = a.dims.Skip(1).Prod();

                if (k > 0)
                {
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(a, true), CuPin.Get(b)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        cmd.SetNumParameters(5);
                        cmd.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                        cmd.SetParameter(2, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(3, ParamTypes.Int, a.dim1); // The first dimension denotes the number of cells
                        cmd.SetParameter(4, ParamTypes.Int, k);

                        CheckDimensionsAndLaunch(cmd, a.dim1, k, 1);
                    }
                }

                a.Addref();
                return a;
            }

stdway:
            a.BeginWrite();
            b.BeginRead();
            return (CuMatrix)Matrix.binary_op_inplace(a, b, operation);
        }

        /// <summary>
        /// Performs an unary operation on the native CUDA implementation of the matrix.
        /// The operation is defined by the CUDA module and the function name specified by the arguments
        /// </summary>
        /// <param name="moduleName"> Name of the CUDA module</param>
        /// <param name="functionName"> Name of the function</param>
        /// <param name="realOp">Quasar runtime implementation for the operation</param>
        /// <returns>The resulting matrix.</returns>
        public CuMatrix Map(string moduleName, string functionName, Type realOp, Type returnElemType)
        {
            // Applies a unary kernel from the named module to each element, with realOp as the CPU
            // fallback and returnElemType as the result's element type.
            var engine = CuMgr.Engine;

            //! Check the numeric type - can work only on real
            if (elemTypeId != MatrixElemTypeId.Single && elemTypeId != MatrixElemTypeId.Double)
            {
                // For non-float matrices the integer unary function returns this matrix unchanged
                // with an added reference. Every other function throws, with a hint about
                // importing integer support when the type is an integer matrix.
                if (functionName == "unaryfunction_int")
                {
                    Addref();
                    return this;
                }
                else throw new InvalidOperationException(String.Format("Function '{0}' cannot be used on a matrix of type '{1}'!{2}", functionName, this.GetTypeInfo(), this.GetTypeInfo().IsIntegerMatrixType ? " Did you forget to import 'inttypes.q'?" : String.Empty));
            }
            // Placement is tested with PreferGPUOperation, which also requires a device copy to
            // exist, besides the size heuristic.
            if (realOp == null || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                //! Check if special case: anything but cell-type cpu matrices
                if (elemTypeId != MatrixElemTypeId.Single && elemTypeId != MatrixElemTypeId.Double)
                    goto stdway;

                var skipk = dims.Skip(1).Prod();
                var gpuResult = new CuMatrix(returnElemType, dims);

                //! launch the kernel, verify status
                if (skipk > 0)
                {
                    using (var cmd = engine.CreateCommand(CuPin.Get(this)))
                    {
                        cmd.Add(CuPin.Get(gpuResult, true));

                        // The kernel is looked up in the named module rather than the core
                        // library, so other modules can supply unary functions.
                        cmd.functionInfo = engine.GetModuleFunction(moduleName, functionName);
                        cmd.SetNumParameters(4);
                        cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, gpuResult.devicePtr);
                        cmd.SetParameter(2, ParamTypes.Int, dim1);
                        cmd.SetParameter(3, ParamTypes.Int, skipk);
                        
                        CheckDimensionsAndLaunch(cmd, dim1, skipk, 1);
                    }
                }

                return gpuResult;
            }

// CPU path: the base Map computes on the host copy, and the result is rewrapped as a CuMatrix.
stdway: 
            BeginRead();
            var x = Map(realOp, returnElemType);
            return new CuMatrix(x.elemType, x.raw, x.dims);
        }

        /// <summary>
        /// Scalar-first binary operation, with a passed as the kernel's first parameter; cell-type
        /// matrices use the CPU path.
        /// </summary>
        internal static CuMatrix CuBinaryOperation(double a, CuMatrix b, string functionName, Type realType)
        {
            if (realType == null || AllocInDeviceMem(b.ElemSize, b.dims) || ((b.flags & CuMemFlags.InSystemMemory) == 0)) //! Right hand side not allocated in system memory
            {
                //! Check if type is cell-type: we can not use optimized version here
                if (b.elemTypeId != MatrixElemTypeId.Single && b.elemTypeId != MatrixElemTypeId.Double)
                    goto stdway;

                using (var cmd = CuMgr.CreateCommand(CuPin.Get(b)))
                {
                    var skipk = CoreUtils.Prod(b.dims.Skip(1));
                    var gpuResult = new CuMatrix(b.elemType, b.dims);
                    cmd.Add(CuPin.Get(gpuResult, true));

                    cmd.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    cmd.SetNumParameters(5);
                    cmd.SetParameter(0, ParamTypes.Scalar, a);
                    cmd.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                    cmd.SetParameter(2, ParamTypes.IntPtr, gpuResult.devicePtr);
                    cmd.SetParameter(3, ParamTypes.Int, gpuResult.dim1);
                    cmd.SetParameter(4, ParamTypes.Int, skipk);

                    CheckDimensionsAndLaunch(cmd, gpuResult.dim1, skipk, 1);

                    return gpuResult;
                }
            }

stdway:
            b.BeginRead();
            var xr = binary_op(a, b, realType);
            return new CuMatrix(xr.elemType, xr.raw, xr.dims);
        }
#endregion

#region Allocation heuristics

        /// <summary>
        /// Heuristic function which answers the question if it is worth to allocate this data in the device memory
        /// </summary>
        private static bool AllocInDeviceMem(int elemSize, params int[] dims)
        {
            // Size heuristic for the GPU path; this overload multiplies the dimensions into a
            // 64-bit element count.
            return AllocInDeviceMem(elemSize, CoreUtils.Prod64(dims));
        }
        private static bool AllocInDeviceMem(int elemSize, long numel)
        {
            // Fewer than 2048 elements always choose the CPU: a 40×50 matrix (2000 elements) does,
            // a 50×50 one (2500) does not.
            if (numel < 2048) return false;
            // In MaximizeStability mode, allocations of at least 8 MiB are accepted only if the
            // memory manager reports room. 1000×1000 doubles (8,000,000 bytes) skip the check;
            // 1024×1024 doubles (8,388,608 bytes) take it.
            if (numel * elemSize >= 8 * 1024 * 1024 && CuMgr.RuntimeSettings.GPUSchedulingMode == Runtime.GPUSchedulingMode.MaximizeStability)
                return CuMgr.MemoryMgr.CanAllocate(numel * elemSize);

            // Without an engine nothing can run on the device.
            if (CuMgr.Engine == null) return false;

            return true;
        }
#endregion

#region Operation implementations

        /// <summary>
        /// Makes an intelligent guess about the location of the memory that the operation will be carried out
        /// </summary>
        /// <remarks>
        /// Normally, for inplace operations there should not be any larger memory transaction, despite the fact that quasar handles memory transparently.
        /// If a relatively small matrix is only in the system memory, the operation will take place on the CPU to avoid unnecessary transfers.
        /// </remarks>
        public bool PreferGPUOperation()
        {
            // True only when the device copy exists, there is no host copy and the host was not
            // written. InDeviceMemory alone gives true; InDeviceMemory | InSystemMemory gives
            // false.
            return (flags & (CuMemFlags.InSystemMemory | CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInSysMem)) == CuMemFlags.InDeviceMemory;
        }

        /// <summary>
        /// Create an identity matrix of type I^(n-by-n)
        /// </summary>
        public static CuMatrix IdentityMatrix(AllocationFlags allocationFlags, Type elemType, int n)
        {
            // Builds an n×n identity matrix. The identitymtx kernel runs on the device when
            // forced, or when large enough (sized at 4 bytes for float and 8 otherwise); else it
            // is built on the CPU. In both cases the bounds are recorded as 0 and 1.
            CuMatrix ret;

            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || (allocationFlags & AllocationFlags.ForceCPUTarget) == 0 && AllocInDeviceMem(elemType == typeof(float) ? 4 : 8, n, n))
            {
                ret = new CuMatrix(elemType, new[]{n,n});

                using (var cmd = CuMgr.CreateCommand(CuPin.Get(ret, true)))
                {
                    cmd.functionInfo = CuMgr.GetCoreLibFunction("identitymtx");
                    cmd.SetNumParameters(2);
                    cmd.SetParameter<CUdeviceptr>(0, ParamTypes.IntPtr, ret.devicePtr);
                    cmd.SetParameter(1, ParamTypes.Int, n);

                    // Launched over the n × n positions of the result.
                    CheckDimensionsAndLaunch(cmd, ret.dim1, ret.dim2, 1);
                }
            }
            else
            {
                var m = Matrix.IdentityMatrix(elemType, n);
                ret = new CuMatrix(m.elemType, m.raw, m.dims);
            }

            ret.minValue = 0.0;
            ret.maxValue = 1.0;
            return ret;
        }

        /// <summary>
        /// Create a zero matrix with the desired dimensions. 'elemTypeId' must be Float32 or Float64
        /// </summary>
        public static CuMatrix Zeros(AllocationFlags allocationFlags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
        {
            // The constant is 0.0, so the recorded bounds are both zero and a later device
            // transfer zero-fills instead of copying.
            return ConstantMatrix(allocationFlags, elemType, 0.0, elemMaxDims, dims);
        }

        /// <summary>
        /// Create a matrix of ones with the desired dimensions. 'elemTypeId' must be Float32 or Float64
        /// </summary>
        public static CuMatrix Ones(AllocationFlags allocationFlags, Type elemType, params int[] dims)
        {
            return ConstantMatrix(allocationFlags, elemType, 1.0, ElemMaxDims.None, dims);
        }

        /// <summary>
        /// Creates a matrix filled with constant 'val'. 'elemTypeId' must be Float32 or Float64
        /// </summary>
        public static CuMatrix ConstantMatrix(AllocationFlags allocationFlags, Type elemType, double val, ElemMaxDims elemMaxDims, params int[] dims)
        {
            // The element size is computed from the type alone, since no matrix exists yet, and
            // feeds the placement heuristic.
            var elemSize = GetElemSizeFor(DecodeTypeId(elemType), elemMaxDims, elemType);

            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || (allocationFlags & AllocationFlags.ForceCPUTarget) == 0 && AllocInDeviceMem(elemSize, dims))
            {
                // Cell-type matrices skip the device path and are built on the CPU below, even
                // when GPU placement is forced.
                if(!_IsCellMatrix(DecodeTypeId(elemType)))
                {
                    // This constructor allocates the device buffer directly.
                    var ret = new CuMatrix(allocationFlags, elemType, elemMaxDims, dims);
                    var requiresGpuInit = elemType != typeof(float) && elemType != typeof(double);
                    var by = ret.numel * ret.ElemSize;

                    // The memset path is taken when val is zero or the type is neither float nor
                    // double, provided the byte count fits in an int. Every other case uses the
                    // constantmtx kernel over a dim1 × (product of the remaining dimensions) grid.
                    if ((val == 0.0 || requiresGpuInit) && by <= int.MaxValue)
                    {
                        using (var cmd = CuMgr.CreateCommand(CuPin.Get(ret, true)))
                            cmd.ZeroMemory(ret.devicePtr, (SizeT)by, cmd.Stream);
                    }
                    else
                    {
                        using (var cmd = CuMgr.CreateCommand(CuPin.Get(ret, true)))
                        {
                            var dim23 = ret.dims.Skip(1).Prod();
                            cmd.functionInfo = CuMgr.GetCoreLibFunction("constantmtx");
                            cmd.SetNumParameters(4);
                            cmd.SetParameter(0, ParamTypes.IntPtr, ret.devicePtr);
                            cmd.SetParameter(1, ParamTypes.Int, ret.dim1);
                            cmd.SetParameter(2, ParamTypes.Int, dim23);
                            cmd.SetParameter(3, ParamTypes.Scalar, val);
                            CheckDimensionsAndLaunch(cmd, ret.dim1, dim23, 1);
                        }
                    }

                    // Both bounds equal the constant, which later transfers and bounds checks can
                    // use as a shortcut.
                    ret.minValue = Convert.ToDouble(val);
                    ret.maxValue = ret.minValue;
                    return ret;
                }
            }

            // CPU path: zero uses a plain allocation, other values use AllocateConst with val
            // converted to the element type, and the bounds are set to val.
            var elems_data = val == 0.0 ? CpuMgr.Allocate(elemType, CoreUtils.Prod64(dims), elemSize) : CpuMgr.AllocateConst(elemType, CoreUtils.Prod64(dims), elemSize, Convert.ChangeType(val, elemType));
            var matrix = new CuMatrix(elemType, elems_data, elemMaxDims, dims) 
            {
                minValue = Convert.ToDouble(val),
                maxValue = Convert.ToDouble(val)
            };

            return matrix;
        }

        /// <summary>
        /// Create a random matrix with the desired dimensions.
        /// </summary>
        public static CuMatrix Rand(AllocationFlags allocationFlags, Type elemType, params int[] dims)
        {
            // Uniform random matrix. On the device the uniform_random_gen kernel runs 4096
            // threads, each covering ceil(n / 4096) elements, so n = 10000 gives 3 per thread.
            // Otherwise the base Rand result is wrapped.
            CuMatrix ret;
            var n = CoreUtils.Prod64(dims);

            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || (allocationFlags & AllocationFlags.ForceCPUTarget) == 0 && AllocInDeviceMem(elemType == typeof(float) ? 4 : 8, dims))
            {
                ret = new CuMatrix(allocationFlags, elemType, dims);

                using (var cmd = CuMgr.CreateCommand(CuPin.Get(ret, true)))
                {
                    cmd.functionInfo = CuMgr.GetCoreLibFunction("uniform_random_gen");
                    cmd.SetNumParameters(3);
                    cmd.SetParameter(0, ParamTypes.IntPtr, ret.deviceptr);
                    cmd.SetParameter(1, ParamTypes.Int, (n + 4096 - 1) / 4096);
                    cmd.SetParameter(2, ParamTypes.Int, n);

                    cmd.Launch(1, 4096, 1);
                }
            }
            else
            {
                var mx = Matrix.Rand(elemType, dims);
                ret = new CuMatrix(mx.elemType, mx.raw, dims);
            }

            return ret;
        }

        /// <summary>
        /// Create a random matrix with dimensions using the normal distribution
        /// </summary>
        public static CuMatrix Randn(AllocationFlags allocationFlags, Type elemType, params int[] dims)
        {
            // Normal random matrix: a uniform matrix from Rand is transformed in place by the
            // box_muller kernel with the same 4096-thread split. The CPU path uses the base Randn.
            CuMatrix ret;
            var n = CoreUtils.Prod64(dims);

            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || (allocationFlags & AllocationFlags.ForceCPUTarget) == 0 && AllocInDeviceMem(elemType == typeof(float) ? 4 : 8, dims))
            {
                // Rand applies the same placement test as here, so the matrix handed to box_muller
                // also took the device path.
                ret = CuMatrix.Rand(allocationFlags, elemType, dims);

                using (var cmd = CuMgr.CreateCommand(CuPin.Get(ret, true)))
                {
                    cmd.functionInfo = CuMgr.GetCoreLibFunction("box_muller");
                    cmd.SetNumParameters(3);
                    cmd.SetParameter(0, ParamTypes.IntPtr, ret.deviceptr);
                    cmd.SetParameter(1, ParamTypes.Int, (n + 4096 - 1) / 4096);
                    cmd.SetParameter(2, ParamTypes.Int, n);

                    cmd.Launch(1, 4096, 1);
                }
            }
            else
            {
                var mx = Matrix.Randn(elemType, dims);
                ret = new CuMatrix(mx.elemType, mx.raw, dims);
            }

            return ret;
        }

        /// <summary>
        /// Transposes this matrix, works only on 2D matrices.
        /// </summary>
        public override Matrix Transpose()
        {
            // Only vectors and 2-D matrices can be transposed.
            if(numdims > 2) 
                throw new InvalidOperationException("Matrix transposition not supported for 3-D (or higher dimensional) data!");

            CuMatrix returnValue;
            var newDims = new[] {dim2, dim1};

            // Large matrices, or data living only on the device, use the transpose kernel; the
            // result is dim2 × dim1.
            if (AllocInDeviceMem(ElemSize, dim1, dim2) || PreferGPUOperation())
            {
                using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    returnValue = new CuMatrix(elemType, newDims);
                    cmd.Add(CuPin.Get(returnValue, true));

                    cmd.functionInfo = CuMgr.GetCoreLibFunction("transpose");
                    cmd.SetNumParameters(4);
                    cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    cmd.SetParameter(1, ParamTypes.IntPtr, returnValue.devicePtr);
                    cmd.SetParameter(2, ParamTypes.Int, returnValue.dim1);
                    cmd.SetParameter(3, ParamTypes.Int, returnValue.dim2);
                    
                    CheckDimensionsAndLaunch(cmd, returnValue.dim1, returnValue.dim2, 1);
                }
            }
            else
            {
                //! Slow CPU process with GPU transfer
                var transpose = FastMethodInvoker.InstantiateGenericMethod(GetType(), "GenericTranspose", new[] { elemType });
                // The CPU path binds GenericTranspose to the element type through reflection and
                // wraps the returned array.
                returnValue = new CuMatrix(elemType, (Array)transpose.Invoke(this, new object[0]), newDims);
            }
            
            // Transposing keeps the same set of values, so the bounds carry over.
            returnValue.minValue = minValue;
            returnValue.maxValue = maxValue;
            return returnValue;
        }

        /// <summary>
        /// Matrix multiplication: y = a*b, supports cell matrices: performs rowise cell multiplication. First dimensions of a and b should be the same.
        /// </summary>
        public static QValue Multiply(CuMatrix a, CuMatrix b) 
        {
            // Product of 2-D matrices: a.dim2 must equal b.dim1, and neither operand may have a
            // third dimension. A 1×1 result comes back as a scalar QValue, and larger results as a
            // matrix.
            if ((a.dim2 != b.dim1))
                throw new InvalidOperationException("Matrix multiplication: the number of cols in 'a' should match the number of rows in 'b'!");

            if (a.dim3 > 1 || b.dim3 > 1)
                throw new InvalidOperationException("Matrix multiplication not supported for three-dimensional data!");

            CuMatrix returnValue;
            var newDims = new[] { a.dim1, b.dim2 };

            // The size test uses a.dim1 × max(b.dim2, a.dim2) elements. The GPU path is also taken
            // when either operand lacks a host copy, and it runs only for float and double
            // operands.
            if (AllocInDeviceMem(a.ElemSize, a.dim1, Math.Max(newDims[1],a.dim2)) || ((a.flags & b.flags) & CuMemFlags.InSystemMemory) == 0) //! Right hand side not allocated in system memory
            {
                if ((a.elemTypeId == MatrixElemTypeId.Single || a.elemTypeId == MatrixElemTypeId.Double) && (b.elemTypeId == MatrixElemTypeId.Single || b.elemTypeId == MatrixElemTypeId.Double))
                {
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(a), CuPin.Get(b)))
                    {
                        // A long inner dimension (at least 4096) with a small output (at most 512
                        // elements) selects multiply_small. Its result is pre-zeroed, and it gets
                        // a.dim2 as its third launch extent and 1024 elements of shared memory. A
                        // 2×10000 times 10000×3 product (6 outputs) takes this route; a 100×100
                        // times 100×100 product does not.
                        var forceZeroOut = a.dim2 >= 4096 && !(a.dim1 * b.dim2 > 512);
                        returnValue = forceZeroOut ? ConstantMatrix(AllocationFlags.None, a.elemType, 0.0, new ElemMaxDims(0), newDims) : new CuMatrix(a.elemType, newDims);
                        cmd.Add(CuPin.Get(returnValue, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(forceZeroOut ? "multiply_small" : "multiply");
                        cmd.SetNumParameters(6);
                        cmd.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                        cmd.SetParameter(2, ParamTypes.IntPtr, returnValue.deviceptr);
                        cmd.SetParameter(3, ParamTypes.Int, a.dim1);
                        cmd.SetParameter(4, ParamTypes.Int, a.dim2);
                        cmd.SetParameter(5, ParamTypes.Int, b.dim2);

                        if (forceZeroOut)
                        {
                            cmd.SharedMemorySize = a.ElemSize * 1024;
                            CheckDimensionsAndLaunch(cmd, returnValue.dim1, returnValue.dim2, a.dim2);
                        }
                        else
                        {
                            CheckDimensionsAndLaunch(cmd, returnValue.dim1, returnValue.dim2, 1);
                        }
                    }

                    goto exit;
                }
            }

            //! transfer a to CPU memory
            a.BeginRead();
            b.BeginRead();
            // CPU path: the base multiply may already return a scalar, which is handed back
            // directly.
            var mult_result = Matrix.multiply(a, b);
            //! NOTE: Here operator overloading for QValue is not usable, since a cyclic invocation of the CUDA functions would occur.
            if(mult_result.type == QValue.Types.QVT_SCALAR)
                return mult_result;

            returnValue = new CuMatrix(((Matrix)mult_result).elemType, ((Matrix) mult_result).raw, newDims);
// Any 1×1 result becomes a plain scalar: the value is read on the host and the matrix released, so
// this method never returns a one-element CuMatrix.
exit:
            if(returnValue.numel == 1)
            {
                returnValue.BeginRead(); //! Ensure scalar sequence start value is copied to the host
                var scalar = returnValue[0];
                returnValue.Release();
                return new QValue(scalar);
            }
            else return (Matrix)returnValue;
        }

        /// <summary>
        /// In-place scaling by a constant, always on the device, using the multiplyscalar kernel
        /// with input and output both set to this buffer.
        /// </summary>
        internal void MultiplyConstant(double constant)
        {
            using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true)))
            {
                var skipk = dims.Skip(1).Prod();

                cmd.functionInfo = CuMgr.GetCoreLibFunction("multiplyscalar");
                cmd.SetNumParameters(5);
                cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                cmd.SetParameter(1, ParamTypes.Scalar, constant);
                cmd.SetParameter(2, ParamTypes.IntPtr, devicePtr);
                cmd.SetParameter(3, ParamTypes.Int, dim1);
                cmd.SetParameter(4, ParamTypes.Int, skipk);

                CheckDimensionsAndLaunch(cmd, dim1, skipk, 1);
            }

            // A negative constant swaps which bound is the minimum, so the bounds are swapped back
            // after scaling.
            if (minValue != null)
                minValue *= constant;
            if (maxValue != null)
                maxValue *= constant;
            if (constant < 0)
            {
                // For example, bounds [-1, 2] scaled by -3 become [3, -6] and are swapped to [-6,
                // 3].
                var tmp = minValue;
                minValue = maxValue;
                maxValue = tmp;
            }
        }

        /// <summary>
        /// Implements in-place summation operation for the matrix on GPU.
        /// </summary>
        /// <returns>A double scalar representing the sum of the vector.</returns>
        public override double Sum()
        {
            // Whole-matrix sum. On the device path a first kernel leaves one partial sum per block
            // row, and the host adds the partials; smaller matrices and other types use the base
            // implementation.
            var s = 0.0;

            if (AllocInDeviceMem(ElemSize, dims))
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    var engine = CuMgr.Engine;
                    // numThreads is min(numel, MaxThreadsPerBlock), and threadsPerBlock, passed as
                    // the grid height, is min(2 × NumStreamingProcessors, ceil(numel /
                    // numThreads)). With 1,000,000 elements, 1024 threads per block and 20
                    // multiprocessors this gives 1024 threads and 40 blocks.
                    var numThreads = (int)Math.Min(numel, engine.MaxThreadsPerBlock);
                    var threadsPerBlock = Math.Min(2 * engine.NumStreamingProcessors, (int)((numel + numThreads - 1) / numThreads));
                    // The partial-sum matrix uses pinned host memory when that setting is enabled,
                    // and CPU placement otherwise.
                    var g = engine.settings.EnableCUDAPinnedHostMemory
                                ? AllocationFlags.PinnedHostMem
                                : AllocationFlags.ForceCPUTarget;

                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        var sums = new CuMatrix(g, elemType, threadsPerBlock);
                        cmd.Add(CuPin.Get(sums, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction("sum1");
                        cmd.SetNumParameters(3);
                        cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, sums.devicePtr);
                        cmd.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                        // One element of shared memory per thread.
                        cmd.SharedMemorySize = numThreads * ElemSize;
                        cmd.SetBlockShape(1, numThreads, 1);
                        cmd.LaunchGrid(1, threadsPerBlock, 1);
                        // The partials matrix holds at most 2 × NumStreamingProcessors values; its
                        // own Sum adds them, and it is released afterwards.
                        s = sums.Sum();
                        sums.Release();
                    }

                    return s;
                }
            }

            return base.Sum();
        }

        /// <summary>
        /// Reduces along a specific dimension
        /// </summary>
        /// <param name="dim">The dimension</param>
        /// <returns></returns>
        CuMatrix DimensionOperation(int dim, string cudaFuncName)
        {
            // Reduction along one dimension. The data is viewed as pre × dimLength × post, each
            // output reduces dimLength values, and the result has length 1 in that dimension;
            // summing a 500×300 matrix along dimension 0 gives 1×300.
            var dimLength = dims[dim];
            var aPreDims = this.dims.Take(dim).ToArray();
            var aPostDims = this.dims.Skip(dim + 1).ToArray();
            var newDims = new int[numdims];
            for(var i = 0;i < numdims;i++)
                newDims[i] = i == dim ? 1 : dims[i];

            var engine = CuMgr.Engine;
            // threadsPerRow is ceil(dimLength / MaxThreadsPerBlock), at least 1. blockWorkLen is
            // the next power of two of dimLength / threadsPerRow, and numThreads =
            // MaxThreadsPerBlock / blockWorkLen rows share one block. With 1024 threads and
            // dimLength 3000, threadsPerRow is 3 and blockWorkLen derives from 1000.
            var threadsPerRow = Math.Max(1, (dimLength + engine.MaxThreadsPerBlock - 1) / engine.MaxThreadsPerBlock);
            var blockWorkLen = (dimLength/threadsPerRow).NextPow2();
            var numThreads = engine.MaxThreadsPerBlock / blockWorkLen;
            // ceil(pre × post / numThreads) block rows are needed to cover every output.
            var numRows = (aPreDims.Prod()*aPostDims.Prod() + numThreads - 1)/numThreads;
            // When numRows exceeds the grid limit it is halved while even, each factor moving into
            // numBlocks. With a limit of 65535, 262144 rows become 32768 rows × 8 blocks.
            var numBlocks = (1);
            // If there are too many rows, we need to extend the work to multiple rows per thread
            while (numRows > engine.maxGridSize[1] && (numRows & 1) == 0) 
            {
                numRows /= 2;
                numBlocks *= 2;
            }
            // A count still above the limit is divided by the factors CuEngine.Factors yields,
            // each moved into numBlocks, until it fits.
            if (numRows > engine.maxGridSize[1])
            {
                var fctrs = CuEngine.Factors(numRows).GetEnumerator();
                while(numRows > engine.maxGridSize[1] && fctrs.MoveNext())
                {
                    numRows /= fctrs.Current;
                    numBlocks *= fctrs.Current;
                }
            }

            using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
            {
                var result = new CuMatrix(elemType, newDims);
                cmd.Add(CuPin.Get(result, true));

                cmd.functionInfo = CuMgr.GetCoreLibFunction(cudaFuncName);
                cmd.SetNumParameters(5);
                cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                cmd.SetParameter(1, ParamTypes.IntPtr, result.devicePtr);
                cmd.SetParameter(2, ParamTypes.Int, aPreDims.Prod());
                cmd.SetParameter(3, ParamTypes.Int, dimLength);
                cmd.SetParameter(4, ParamTypes.Int, aPostDims.Prod());
                // Shared memory holds one element per thread of the numThreads × blockWorkLen
                // block.
                cmd.SharedMemorySize = blockWorkLen*numThreads*ElemSize;
                cmd.threeDims = true;
                // threeDims selects the 3-D block shape: numThreads rows by blockWorkLen threads
                // along the reduced dimension.
                cmd.SetBlockShape(1, numThreads, blockWorkLen);
                cmd.LaunchGrid(numBlocks, numRows, 1);

                return result;
            }
        }

        /// <summary>
        /// Operates along a specific dimension using a recursive operation form
        /// </summary>
        /// <param name="dim">The dimension</param>
        /// <returns></returns>
        CuMatrix RecursiveDimensionOperation(int dim, string cudaFuncName)
        {
            // Same launch geometry as DimensionOperation, but the result keeps the full shape,
            // because a cumulative operation writes one output per input element.
            var dimLength = dims[dim];
            var aPreDims = this.dims.Take(dim).ToArray();
            var aPostDims = this.dims.Skip(dim + 1).ToArray();

            var engine = CuMgr.Engine;
            var threadsPerRow = Math.Max(1, (dimLength + engine.MaxThreadsPerBlock - 1) / engine.MaxThreadsPerBlock);
            var blockWorkLen = (dimLength / threadsPerRow).NextPow2();
            var numThreads = engine.MaxThreadsPerBlock / blockWorkLen;
            var numRows = (aPreDims.Prod() * aPostDims.Prod() + numThreads - 1) / numThreads;
            var numBlocks = (1);
            // If there are too many rows, we need to extend the work to multiple rows per thread
            while (numRows > engine.maxGridSize[1] && (numRows & 1) == 0)
            {
                numRows /= 2;
                numBlocks *= 2;
            }
            if (numRows > engine.maxGridSize[1])
            {
                var fctrs = CuEngine.Factors(numRows).GetEnumerator();
                while (numRows > engine.maxGridSize[1] && fctrs.MoveNext())
                {
                    numRows /= fctrs.Current;
                    numBlocks *= fctrs.Current;
                }
            }

            using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
            {
                var result = new CuMatrix(elemType, dims);
                cmd.Add(CuPin.Get(result, true));

                cmd.functionInfo = CuMgr.GetCoreLibFunction(cudaFuncName);
                cmd.SetNumParameters(5);
                cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                cmd.SetParameter(1, ParamTypes.IntPtr, result.devicePtr);
                cmd.SetParameter(2, ParamTypes.Int, aPreDims.Prod());
                cmd.SetParameter(3, ParamTypes.Int, dimLength);
                cmd.SetParameter(4, ParamTypes.Int, aPostDims.Prod());
                cmd.SharedMemorySize = blockWorkLen * numThreads * ElemSize;
                cmd.threeDims = true;
                cmd.SetBlockShape(1, numThreads, blockWorkLen);
                cmd.LaunchGrid(numBlocks, numRows, 1);

                return result;
            }
        }

        /// <summary>
        /// GPU reduction along a dimension for float and double data; pinned host matrices are
        /// excluded here and summed on the CPU.
        /// </summary>
        public override Matrix Sum(int dim)
        {
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if ((flags & CuMemFlags.PinnedHostMem) == 0 && (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double))
                    return DimensionOperation(dim, "sum2");
            }

            BeginRead();
            var sum = base.Sum(dim);
            return new CuMatrix(sum.elemType, sum.raw, sum.dims);
        }

        /// <summary>
        /// Product, minimum and maximum along a dimension share the DimensionOperation path, with
        /// the kernels prod2, min2 and max2.
        /// </summary>
        public override Matrix Prod(int dim)
        {
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                    return DimensionOperation(dim, "prod2");
            }

            BeginRead();
            var sum = base.Prod(dim);
            return new CuMatrix(sum.elemType, sum.raw, sum.dims);
        }

        public override Matrix Minimum(int dim)
        {
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                    return DimensionOperation(dim, "min2");
            }

            BeginRead();
            var sum = base.Minimum(dim);
            return new CuMatrix(sum.elemType, sum.raw, sum.dims);
        }

        public override Matrix Maximum(int dim)
        {
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                    return DimensionOperation(dim, "max2");
            }

            BeginRead();
            var sum = base.Maximum(dim);
            return new CuMatrix(sum.elemType, sum.raw, sum.dims);
        }

        /// <summary>
        /// A single element is its own cumulative sum, so a copy is returned.
        /// </summary>
        public override Matrix Cumsum(int dim)
        {
            if (numel == 1)
                return Copy();

            CuMatrix result;

            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    result = RecursiveDimensionOperation(dim, "cumsum1");
                    goto exit;
                }
            }

            BeginRead();
            result = new CuMatrix(elemType, base.Cumsum(dim).raw, dims);
            exit: return result;
        }

        /// <summary>
        /// Whole-matrix product with the same two-stage scheme as Sum: partial products per block
        /// row, multiplied together on the host.
        /// </summary>
        public override double Prod()
        {
            var p = 1.0;

            if (AllocInDeviceMem(ElemSize, dims))
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    var engine = CuMgr.Engine;
                    var numThreads = (int)Math.Min(numel, engine.MaxThreadsPerBlock);
                    var threadsPerBlock = Math.Min(2 * engine.NumStreamingProcessors, (int)((numel + numThreads - 1) / numThreads));
                    var g = engine.settings.EnableCUDAPinnedHostMemory
                                ? AllocationFlags.PinnedHostMem
                                : AllocationFlags.ForceCPUTarget;

                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        var prods = new CuMatrix(g, elemType, threadsPerBlock);
                        cmd.Add(CuPin.Get(prods, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction("prod1");
                        cmd.SetNumParameters(3);
                        cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, prods.devicePtr);
                        cmd.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                        cmd.SharedMemorySize = numThreads * ElemSize;
                        cmd.SetBlockShape(1, numThreads, 1);
                        cmd.LaunchGrid(1, threadsPerBlock, 1);

                        p = prods.Prod();
                        prods.Release();
                    }

                    return p;
                }
            }

            return base.Prod();
        }

        /// <summary>
        /// Cumulative product, maximum and minimum use RecursiveDimensionOperation with cumprod1,
        /// cummax1 and cummin1; unlike Cumsum they have no single-element shortcut.
        /// </summary>
        public override Matrix Cumprod(int dim)
        {
            CuMatrix result;

            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    result = RecursiveDimensionOperation(dim, "cumprod1");
                    goto exit;
                }
            }

            BeginRead();
            result = new CuMatrix(elemType, base.Cumprod(dim).raw, dims);
            exit: return result;
        }

        public override Matrix Cummax(int dim)
        {
            CuMatrix result;

            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    result = RecursiveDimensionOperation(dim, "cummax1");
                    goto exit;
                }
            }

            BeginRead();
            result = new CuMatrix(elemType, base.Cummax(dim).raw, dims);
            exit: return result;
        }

        public override Matrix Cummin(int dim)
        {
            CuMatrix result;

            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    result = RecursiveDimensionOperation(dim, "cummin1");
                    goto exit;
                }
            }

            BeginRead();
            result = new CuMatrix(elemType, base.Cummin(dim).raw, dims);
            exit: return result;
        }

        /// <summary>
        /// Returns the cached bound when known. Otherwise it runs a two-stage reduction like Sum
        /// and caches the result in minValue, so the next call returns at once.
        /// </summary>
        public override double Minimum()
        {
            var m = 0.0;

            if (minValue != null)
                return minValue.Value;

            if (AllocInDeviceMem(ElemSize, dims))
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    var engine = CuMgr.Engine;
                    var numThreads = (int)Math.Min(numel, engine.MaxThreadsPerBlock);
                    var threadsPerBlock = Math.Min(2 * engine.NumStreamingProcessors, (int)((numel + numThreads - 1) / numThreads));
                    var g = engine.settings.EnableCUDAPinnedHostMemory
                                ? AllocationFlags.PinnedHostMem
                                : AllocationFlags.ForceCPUTarget;

                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        var mins = new CuMatrix(g, elemType, threadsPerBlock);
                        cmd.Add(CuPin.Get(mins, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction("min1");
                        cmd.SetNumParameters(3);
                        cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, mins.devicePtr);
                        cmd.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                        cmd.SharedMemorySize = numThreads * ElemSize;
                        cmd.SetBlockShape(1, numThreads, 1);
                        cmd.LaunchGrid(1, threadsPerBlock, 1);

                        m = mins.Minimum();
                        mins.Release();
                    }

                    goto exit;
                }
            }

            m = base.Minimum();
            exit: minValue = m;
            return m;
        }

        /// <summary>
        /// Same scheme as Minimum for the largest value; the context is made current before engine
        /// properties are used.
        /// </summary>
        public override double Maximum()
        {
            var m = 0.0;

            if (maxValue != null)
                return maxValue.Value;

            var engine = CuMgr.Engine;
            engine.MakeCurrent();

            if (AllocInDeviceMem(ElemSize, dims))
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    var numThreads = (int)Math.Min(numel, engine.MaxThreadsPerBlock);
                    var threadsPerBlock = Math.Min(2 * engine.NumStreamingProcessors, (int)((numel + numThreads - 1) / numThreads));
                    var g = engine.settings.EnableCUDAPinnedHostMemory
                                ? AllocationFlags.PinnedHostMem
                                : AllocationFlags.ForceCPUTarget;

                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        var maxs = new CuMatrix(g, elemType, threadsPerBlock);
                        cmd.Add(CuPin.Get(maxs, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction("max1");
                        cmd.SetNumParameters(3);
                        cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, maxs.devicePtr);
                        cmd.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                        cmd.SharedMemorySize = numThreads * ElemSize;
                        cmd.SetBlockShape(1, numThreads, 1);
                        cmd.LaunchGrid(1, threadsPerBlock, 1);

                        m = maxs.Maximum();
                        maxs.Release();
                    }

                    goto exit;
                }
            }

            m = base.Maximum();
            exit: maxValue = m;
            return m;
        }

        /// <summary>
        /// Tiles the matrix: cnt gives the repeat count per dimension and needs at least numdims
        /// entries. The dims are padded with ones to its length, so dims [2, 3] with cnt [2, 2, 4]
        /// become [2, 3, 1] and the output shape is [4, 6, 4].
        /// </summary>
        public override Matrix Replicate(int[] cnt)
        {
            if (cnt.Length < numdims)
                throw new ArgumentException(String.Format("'repmat': the multiplication vector should have {0} components!", numdims));

            CuMatrix result; var a_ext = dims.ExtendOnes(cnt.Length);

            // The GPU path, chosen by output size or device-only data, handles float and double
            // data of up to six dimensions.
            if (AllocInDeviceMem(ElemSize, a_ext.PointwiseProd(cnt)) || PreferGPUOperation()) 
            {
                if (a_ext.Length <= 6 && (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double))
                {
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        // numel_out is the output shape, one entry per dimension.
                        var numel_out = a_ext.PointwiseProd(cnt);

                        result = new CuMatrix(elemType, numel_out);
                        cmd.Add(CuPin.Get(result, true));

                        var ptr = 0;
                        // The kernel name carries the rank, as in replicatemtx3; its parameters
                        // are the two pointers, the padded input dims and the repeat counts.
                        cmd.functionInfo = CuMgr.GetCoreLibFunction("replicatemtx" + (a_ext.Length));
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, result.deviceptr);
                        for (var i = 0; i < a_ext.Length; i++)
                            cmd.SetParameter(ptr++, ParamTypes.Int, a_ext[i]);
                        for (var i = 0; i < a_ext.Length; i++)
                            cmd.SetParameter(ptr++, ParamTypes.Int, cnt[i]);
                        cmd.SetNumParameters(ptr);

                        // The launch size comes from the input element count. outCols is its next
                        // power of two capped at MIN_WORKDIM, and outRows fills the remaining
                        // factor up to MIN_WORKDIM; 1000 elements give 1024 columns and 64 rows.
                        var outCols = Math.Min(numel.LongToInt().NextPow2(), MIN_WORKDIM);
                        var outRows = outCols >= MIN_WORKDIM ? 1 : (MIN_WORKDIM / outCols).NextPow2();
                        cmd.Launch(outRows, outCols, 1);
                    }

                    goto exit;
                }
            }

            //! transfer a to CPU memory
            BeginRead();
            var matrix = base.Replicate(cnt);
            result = new CuMatrix(matrix.elemType, matrix.raw, elemMaxDims, matrix.dims);
            // Replication only repeats values, so the bounds carry over. The repeated values no
            // longer form one sequence, so the sequence flag is cleared.
            exit: result.minValue = minValue;
            result.maxValue = maxValue;
            result.isSequence = false;
            return result;
        }

        /// <summary>
        /// Reshape with the runtime's default allocation flags.
        /// </summary>
        public override Matrix Reshape(params int[] new_dims)
        {
            return Reshape(GetAllocationFlags(), new_dims);
        }

        /// <summary>
        /// Returns a new matrix with the same elements in the same order and new dimensions; the
        /// element count must not change. Plain data is copied device to device, while reference
        /// and cell types go through the CPU.
        /// </summary>
        public Matrix Reshape(AllocationFlags allocationFlags, params int[] new_dims)
        {
            if (CoreUtils.Prod64(new_dims) != numel)
                throw new InvalidOperationException("'reshape': the number of elements may not change!");

            CuMatrix returnValue;
            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation()) 
            {
                // These element types are excluded from the raw device copy.
                if (!(elemTypeId == MatrixElemTypeId.TypedObjectPtr || elemTypeId == MatrixElemTypeId.QValue || elemTypeId == MatrixElemTypeId.String || elemTypeId == MatrixElemTypeId.FunctionPointer || elemTypeId == MatrixElemTypeId.Matrix || elemTypeId == MatrixElemTypeId.ComplexMatrix || elemTypeId == MatrixElemTypeId.UntypedObject))
                {
                    returnValue = new CuMatrix(allocationFlags, elemType, new_dims);
                    // An empty matrix needs no copy.
                    if (numel > 0)
                    {
                        using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                        {
                            cmd.Add(CuPin.Get(returnValue, true));
                            cmd.CopyDeviceToDevice(devicePtr, returnValue.devicePtr, (uint)(numel * ElemSize));
                        }
                    }

                    goto exit;
                }
            }

            BeginRead();
            var b = base.Reshape(new_dims);
            returnValue = new CuMatrix(allocationFlags, b.elemType, b.raw, elemMaxDims, b.dims);
            // The values are unchanged, so the bounds carry over; the sequence flag is cleared for
            // the new shape.
            exit: returnValue.minValue = minValue;
            returnValue.maxValue = maxValue;
            returnValue.isSequence = false;
            return returnValue;
        }

        /// <summary>
        /// Copies this matrix's data into target, a CuMatrix of the same size. The device buffer is
        /// copied when present for plain types, and the host array when present. Target's flags
        /// then mirror this matrix's, except for the texture and unmanaged bits, whose buffers were
        /// not copied.
        /// </summary>
        public override void CopyPreserved(Matrix target)
        {
            var _t = (CuMatrix)target;

            if ((flags & CuMemFlags.InDeviceMemory) > 0 && !(elemTypeId == MatrixElemTypeId.TypedObjectPtr || elemTypeId == MatrixElemTypeId.QValue || elemTypeId == MatrixElemTypeId.String || elemTypeId == MatrixElemTypeId.FunctionPointer || elemTypeId == MatrixElemTypeId.Matrix || elemTypeId == MatrixElemTypeId.ComplexMatrix || elemTypeId == MatrixElemTypeId.UntypedObject))
            {
                using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    cmd.Add(CuPin.Get(_t, true));
                    cmd.CopyDeviceToDevice(devicePtr, _t.devicePtr, (uint)(numel * ElemSize));
                }
            }
            if ((flags & CuMemFlags.InSystemMemory) > 0)
            {
                // The target's host array is created if missing, and Array.Copy moves elem.Length
                // cells.
                if (_t.elem == null) _t.elem = CpuMgr.Allocate(elemType, numel, ElemSize);
                Array.Copy(elem, _t.elem, elem.Length);
            }

            _t.flags = flags & ~(CuMemFlags.InTextureMemory | CuMemFlags.InUnmanagedMemory | CuMemFlags.DirtyInUnmanagedMem | CuMemFlags.DirtyInTextureMem);
            _t.minValue = minValue;
            _t.maxValue = maxValue;
            _t.isSequence = false;
        }
        
        public override Matrix ShuffleDims(params int[] shuffle)
        {
            return ShuffleDims(GetAllocationFlags(), shuffle);
        }

        /// <summary>
        /// Permutes the dimensions; a 1-D matrix with a one-entry permutation is simply copied.
        /// </summary>
        public Matrix ShuffleDims(AllocationFlags allocationFlags, params int[] shuffle)
        {
            if (shuffle.Length == 1 && numdims == 1) return Copy();

            CuMatrix result;

            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (numdims <= 6)
                    {
                        using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                        {
                            int[] new_dims, new_strides;
                            // CalcShuffleDimStrides gives the permuted shape and matching strides,
                            // and the kernel shuffledimsN, where N is the permutation length, uses
                            // them to reorder the data.
                            CoreUtils.CalcShuffleDimStrides(dims, shuffle, out new_dims, out new_strides);

                            result = new CuMatrix(allocationFlags, elemType, new_dims);
                            cmd.Add(CuPin.Get(result, true));

                            var ptr = 0;
                            var s = shuffle.Length;
                            cmd.functionInfo = CuMgr.GetCoreLibFunction("shuffledims" + s);
                            cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                            cmd.SetParameter(ptr++, ParamTypes.IntPtr, result.deviceptr);
                            for (var i = 0; i < s; i++) cmd.SetParameter(ptr++, ParamTypes.Int, new_dims[i]);
                            for (var i = 0; i < s; i++) cmd.SetParameter(ptr++, ParamTypes.Int, new_strides[i]);
                            cmd.SetNumParameters(ptr);

                            // One launch row sized by the next power of two of numel, capped at
                            // MIN_WORKDIM.
                            cmd.Launch(1, Math.Min(numel.LongToInt().NextPow2(), MIN_WORKDIM), 1);
                        }

                        goto exit;
                    }
                }
            }

            //! transfer matrix to CPU memory in case of CPU implementation
            BeginRead();
            var b = base.ShuffleDims(shuffle);
            result = new CuMatrix(allocationFlags, b.elemType, b.raw, elemMaxDims, b.dims);
            exit:
            result.minValue = minValue;
            result.maxValue = maxValue;
            result.isSequence = false;
            return result;
        }

        /// <summary>
        /// Validates the step direction, then delegates to Linspace with the computed length. It
        /// throws when the step points away from end, except in the empty case end == start - step.
        /// Start 0, end 10, step -1 throws; start 1, end 0, step 1 passes; a zero step throws
        /// unless start equals end.
        /// </summary>
        public static CuMatrix Seq(AllocationFlags allocFlags, Type elemType, double start, double end, double step)
        {
            if (end != start && Math2.Sign(end - start) != Math2.Sign(step) && end != (start - step))
                throw new InvalidOperationException("Invalid step size for sequence!");

            var len = Math2.CalcSequenceLength(start, end, step);
            return Linspace(allocFlags, elemType, start, end, step, len);
        }

        /// <summary>
        /// Creates a 1×count row vector in which only the first two values, start and start+step,
        /// are stored. The rest stay zero until CompleteFakeSeq fills them or the seq kernel
        /// generates them on transfer. The bounds come from the endpoints: start 2, step 3, count 4
        /// stores [2, 5, 0, 0] with bounds 2 and 11.
        /// </summary>
        public static CuMatrix FakeSeq(Type elemType, int start, int step, int count)
        {
            Array x;

            if (elemType == typeof(float))
            {
                var rgrid = new float[count];

                if (count > 0)
                    rgrid[0] = start;
                if (count > 1)
                    rgrid[1] = start + step;

                x = rgrid;
            }
            else if (elemType == typeof(double))
            {
                var rgrid = new double[count];

                if (count > 0)
                    rgrid[0] = start;
                if (count > 1)
                    rgrid[1] = start + step;

                x = rgrid;
            }
            else if (elemType == typeof (int))
            {
                var rgrid = new int[count];

                if (count > 0)
                    rgrid[0] = start;
                if (count > 1)
                    rgrid[1] = start + step;

                x = rgrid;
            }
            else throw new NotSupportedException();

            // The constructor sets isSequence only when count is 1, so it is set here explicitly;
            // the bounds are computed in int arithmetic.
            return new CuMatrix(elemType, x, 1, count)
            {
                isSequence = true,
                minValue = Math.Min(start, start + (count - 1) * step),
                maxValue = Math.Max(start, start + (count - 1) * step)
            };
        }

        /// <summary>
        /// Writes the missing values start + i*step into the host array from index 2 on, when this
        /// is a sequence of more than two elements with a host copy: [2, 5, 0, 0] becomes [2, 5, 8,
        /// 11]. Element types other than Single, Double and Int32 throw. The same matrix is
        /// returned, without an added reference.
        /// </summary>
        public CuMatrix CompleteFakeSeq()
        {
            if (isSequence && numel > 2 && (flags & CuMemFlags.InSystemMemory) > 0)
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single:
                    {
                        var rgrid = this.raw_ptr<float>();

                        var start = rgrid[0];
                        var step = rgrid[1] - start;

                        for (var i = 2; i < numel; i++)
                            rgrid[i] = (start + i * step);
                    } break;
                    case MatrixElemTypeId.Double:
                    {
                        var rgrid = this.raw_ptr<double>();

                        var start = rgrid[0];
                        var step = rgrid[1] - start;

                        for (var i = 2; i < numel; i++)
                            rgrid[i] = (start + i * step);
                    }break;
                    case MatrixElemTypeId.Int32:
                    {
                        var rgrid = this.raw_ptr<int>();

                        var start = rgrid[0];
                        var step = rgrid[1] - start;

                        for (var i = 2; i < numel; i++)
                            rgrid[i] = (start + i * step);
                    }break;
                    default: throw new NotImplementedException();
                }
            }
            
            return this;
        }

        /// <summary>
        /// The step comes from the count as (end - start) / max(1, count - 1): 0 to 1 with 5 points
        /// gives 0.25, and a single point uses end - start.
        /// </summary>
        public static CuMatrix Linspace(AllocationFlags allocFlags, Type elemType, double start, double end, int count)
        {
            var step = (end - start) / Math.Max(1, count - 1);
            return Linspace(allocFlags, elemType, start, end, step, count);
        }
        
        public static CuMatrix Linspace(AllocationFlags allocFlags, Type elemType, double start, double end, double step, int count)
        {
            // end is recomputed from start, step and count, so the recorded bounds match the last
            // generated value rather than the requested end. Seq from 0 to 10 with step 3 and a
            // length of 4 ends at 9.
            end = start + (count - 1) * step;
            
            //! Sequences are generated on the device.
            CuMatrix result;
            // Generated on the device with the seq kernel when forced or large enough, with the
            // element size taken from Marshal.SizeOf.
            if ((allocFlags & AllocationFlags.ForceGPUTarget) > 0 || (allocFlags & AllocationFlags.ForceCPUTarget) == 0 && AllocInDeviceMem(Marshal.SizeOf(elemType), count))
            {
                result = new CuMatrix(allocFlags, elemType, 1, count);

                using(var cmd = CuMgr.CreateCommand(CuPin.Get(result, true)))
                {
                    cmd.functionInfo = CuMgr.GetCoreLibFunction("seq");
                    cmd.SetNumParameters(4);
                    cmd.SetParameter(0, ParamTypes.IntPtr, result.devicePtr);
                    cmd.SetParameter(1, ParamTypes.Scalar, start);
                    cmd.SetParameter(2, ParamTypes.Scalar, step);
                    cmd.SetParameter(3, ParamTypes.Int, count);

                    CheckDimensionsAndLaunch(cmd, 1, count, 1);
                }
            }
            else
            {
                var rvec = Linspace(elemType, start, end, count);
                result = new CuMatrix(allocFlags, elemType, rvec, 1, count);
            }

            // Empty sequences record bounds of 0, and isSequence is set on both paths.
            result.minValue = count == 0 ? 0.0 : Math.Min(start, end);
            result.maxValue = count == 0 ? 0.0 : Math.Max(start, end);
            result.isSequence = true;

            return result;
        }

        /// <summary>
        /// Allocation flags from the runtime API, used as defaults by Reshape, Copy and
        /// ShuffleDims.
        /// </summary>
        private AllocationFlags GetAllocationFlags()
        {
            return CuMgr.Engine.RuntimeAPI.GetAllocationFlags();
        }

        /// <summary>
        /// A copy is a reshape to the same dimensions, so it follows the same device-copy or CPU
        /// path and drops the sequence flag.
        /// </summary>
        public override Matrix Copy()
        {
            return Reshape(GetAllocationFlags(), dims);
        }

        /// <summary>
        /// Copy with explicit allocation flags, for example to force the GPU target.
        /// </summary>
        public Matrix Copy(AllocationFlags flags)
        {
            return Reshape(flags, dims);
        }

        #endregion

        /// <summary>
        /// Stacks 2-D matrices vertically: every input must share x[0]'s width and have no third
        /// dimension, and the result height is the sum of the heights.
        /// </summary>
        public static CuMatrix VertCat(AllocationFlags allocationFlags, params CuMatrix[] x)
        {
            var height = 0;
            var firstWidth = x[0].dim2;
            foreach (var m in x)
            {
                if (m.dim2 != firstWidth) throw new InvalidOperationException("VertCat: matrix dimensions are incompatible!");
                if (m.dim3 > 1) throw new InvalidOperationException("VertCat not supported for 3-D data!");
                height += m.dim1;
            }

            CuMatrix result;
            var ypos = 0;

            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || AllocInDeviceMem(x[0].ElemSize, height, firstWidth))
            {
                result = new CuMatrix(allocationFlags, x[0].elemType, height, firstWidth);

                var elemIncr = result.ElemSize;

                using (var cmd = CuMgr.CreateCommand(CuPin.Get(result, true)))
                {
                    foreach (var m in x)
                    {
                        cmd.Add(CuPin.Get(m));
                        // Each input lands at byte offset ypos × width × element size; with
                        // 4-float rows and a first input of 3 rows, the second starts at byte 48.
                        // Element size and type come from x[0].
                        cmd.CopyDeviceToDevice(m.devicePtr, (CUdeviceptr)(ulong)(result.devicePtr + (long)(ypos * firstWidth * elemIncr)), (uint)(m.dim1 * firstWidth * elemIncr));
                        ypos += m.dim1;
                    }
                }
            }
            else
            {
                // CPU path through the base VertCat.
                var cat = Matrix.VertCat(x.Map(t => (Matrix)t));
                result = new CuMatrix(cat.elemType, cat.raw, height, firstWidth);
            }

            return result;
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when an index vector holds a value outside 0..dims[i]-1.
        /// The whole check is skipped when concurrent kernel execution is enabled.
        /// </summary>
        internal static void CheckIndexBounds(int[] dims, params CuMatrix[] indices)
        {
            if (CuMgr.RuntimeSettings.EnableConcurrentKernelExecution)
                return;

            // A single index into 3-D dims is checked against the largest of the three dimensions.
            if(indices.Length == 1 && dims.Length == 3)
            {
                dims = new[] {Math2.Max(dims[0], dims[1], dims[2])};
            }

            for (var i = 0; i < indices.Length; i++)
            {
                var outOfBounds = false;

                // Empty index vectors are accepted.
                if (indices[i].numel == 0) continue;
                // The cheapest test comes first: cached bounds, truncated to int. Bounds 0 and 10
                // against a dimension of 10 fail because 10 >= 10.
                if (indices[i].minValue != null && indices[i].maxValue != null)
                {
                    int min = (int)indices[i].minValue, max = (int)indices[i].maxValue;
                    if (min < 0 || max >= dims[i]) outOfBounds = true;
                }
                else if (indices[i].numel == 1 && (indices[i].flags & CuMemFlags.InSystemMemory) > 0 &&
                         (indices[i].flags & CuMemFlags.DirtyInDevMem) == 0)
                {
                    var dimi = (int) indices[i][0];

                    if (dimi < 0 || dimi >= dims[i])
                        outOfBounds = true;
                }
                else if ((indices[i].flags & CuMemFlags.InDeviceMemory) > 0)
                {
                    //! Check the index vector directly on the device
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(indices[i])))
                    {
                        // Device check: the checkdims kernel scans numel indices and writes a
                        // nonzero flag into a one-element matrix that was set to 0 beforehand. The
                        // flag is read back through the indexer, which goes through BeginRead.
                        var numel = indices[i].numel.LongToInt();
                        var g = CuMgr.RuntimeSettings.EnableCUDAPinnedHostMemory ? AllocationFlags.PinnedHostMem : AllocationFlags.None;

                        cmd.functionInfo = CuMgr.GetCoreLibFunction("checkdims");
                        var outOfBound = new CuMatrix(g, indices[i].elemType, Array.CreateInstance(indices[i].elemType, 1), 1);
                        outOfBound[0] = 0.0;
                        cmd.Add(CuPin.Get(outOfBound, true));
                        cmd.SetNumParameters(4);
                        cmd.SetParameter(0, ParamTypes.IntPtr, indices[i].deviceptr);
                        cmd.SetParameter(1, ParamTypes.IntPtr, outOfBound.deviceptr);
                        cmd.SetParameter(2, ParamTypes.Int, dims[i]);
                        cmd.SetParameter(3, ParamTypes.Int, numel);
                        CheckDimensionsAndLaunch(cmd,1,numel,1);

                        if (outOfBound[0] != 0.0) outOfBounds = true;

                        outOfBound.Release();
                    }
                }
                else
                {
                    // The last resort reads the host data; Minimum and Maximum also cache the
                    // bounds on the index matrix for later calls.
                    var mini = (int)indices[i].Minimum();
                    var maxi = (int)indices[i].Maximum();
                    if (mini < 0 || maxi >= dims[i])
                    {
                        if (indices[i].numel > 0)
                            outOfBounds = true;
                    }
                }

                // The message numbers indices from 1 and shows the valid range, as in "Index 2 out
                // of range (0..9)!" for a dimension of 10.
                if (outOfBounds) throw new IndexOutOfRangeException(String.Format("Index {0} out of range (0..{1})!", i + 1, dims[i] - 1));
            }
        }

        /// <summary>
        /// Update the minimum-maximum matrix properties due to element assignment
        /// </summary>
        /// <param name="ymin"></param>
        /// <param name="ymax"></param>
        void UpdateMinMax(double? ymin, double? ymax)
        {
            // Widens the cached bounds to include an assigned block's bounds, since elements
            // outside the block keep their old values: [0, 5] merged with [-2, 3] gives [-2, 5].
            // If either side is unknown, the bound becomes unknown.
            if (this.minValue != null && ymin != null) this.minValue = Math.Min(this.minValue.Value, ymin.Value);
            else this.minValue = null;
            if (this.maxValue != null && ymax != null) this.maxValue = Math.Max(this.maxValue.Value, ymax.Value);
            else this.maxValue = null;
        }

        /// <summary>
        /// Kernel name fragment for the element type: float and double both map to "scalar", Int32
        /// to "int", and other types throw.
        /// </summary>
        internal string ElemTypeString
        {
            get
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single:
                    case MatrixElemTypeId.Double:
                        return "scalar";
                    case MatrixElemTypeId.Int32:
                        return "int";
                    default: throw new NotImplementedException(String.Format("Operation not implemented for a matrix of type '{0}'!", elemTypeId));
                }
            }
        }

        /// <summary>
        /// Gathers the elements selected by one index vector per dimension; the result's dimensions
        /// are the index lengths. Index vectors must be 1-D, share one element type, and number at
        /// least numdims.
        /// </summary>
        public CuMatrix GetSlice(CuMatrix[] indices, BoundaryExtensionModes boundExt)
        {
            if(indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId)) throw new InvalidOperationException("Indices should be of the same type!");
            if(indices.Length < numdims)
                throw new InvalidOperationException(String.Format("The number of indices should be at least {0}!", numdims));

            CuMatrix result;
            var cctIndices = indices.Length;
            var ret_dims = indices.Map(ind => ind.numel.LongToInt());

            if (AllocInDeviceMem(ElemSize, ret_dims))
            {
                // The GPU path handles float and double data with fewer than six indices. When
                // every index is a host-side sequence, only start and step are needed and the
                // sequence kernel is used.
                if ((elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double) && cctIndices < 6)
                {
                    //! The faked sequence directly accesses only the first elements, still the simple CUDA is preferred due to its speed.
                    if (indices.All(index => index.IsSequenceInCPUMem))
                        return GetSliceBySequence(indices);

                    // Two int indices into float data with zero extension give the kernel name
                    // cube2_slice_get_zeroext_scalar_int.
                    var cuKernel = String.Format("cube{3}_slice_get_{2}{0}_{1}", ElemTypeString, indices[0].ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty, cctIndices);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        for (var i = 0; i < indices.Length; i++)
                            cmd.Add(CuPin.Get(indices[i]));

                        result = new CuMatrix(elemType, indices.Map(ind => ind.numel.LongToInt()));
                        cmd.Add(CuPin.Get(result, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        var ptr = 0;
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                        // Parameter block: source pointer and dims, result pointer and dims, then
                        // the index pointers. On 64-bit builds an odd number of 4-byte ints is
                        // followed by a 0 pad so the next 8-byte pointer stays aligned; 3 dims
                        // take 12 bytes plus 4 of padding.
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.Int, dims[i]);
                        if(CuEngine.CUDA64 && (cctIndices & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, result.devicePtr);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.Int, result.dims[i]);
                        if (CuEngine.CUDA64 && (cctIndices & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.IntPtr, indices[i].devicePtr);

                        cmd.SetNumParameters(ptr);

                        // One launch row sized by the next power of two of the result count,
                        // capped at MIN_WORKDIM.
                        cmd.Launch(1, Math.Min(Math2.NextPow2(result.numel.LongToInt()), MIN_WORKDIM), 1);
                    }

                    goto exit;
                }
            }

            // CPU path: sequence indices are completed on the host first, since the base slice
            // reads every index value.
            var matrix = GetSliceUnchecked(indices.Map(index => index.CompleteFakeSeq()), boundExt);
            result = new CuMatrix(matrix.elemType, matrix.raw, ret_dims);
            exit: return result;
        }

        /// <summary>
        /// Turns a sequence index into an integer start, step and length clipped to the dimension.
        /// Leading negative positions are dropped: start -3, step 2, length 10 gives noff = (3 + 2
        /// - 1) / 2 = 2, hence start 1 and length 8.
        /// </summary>
        void ParseSequence(CuMatrix ind, int dim, out int startVal, out int stepVal, out int length)
        {
            double d_startVal, d_stepVal;
            ind.FakeSeqGetRange(out d_startVal, out d_stepVal, out length);

            // Start and step must be whole numbers, since they address elements.
            if (!Math2.IsInteger(d_startVal) || !Math2.IsInteger(d_stepVal))
                throw new InvalidOperationException("Slice indices should be integer valued!");

            startVal = (int)d_startVal;
            stepVal = (int)d_stepVal;

            if(stepVal == 0)
                throw new InvalidOperationException("Slice index has zero step value!");
            if (startVal < 0)
            {
                var noff = (-startVal + stepVal - 1) / stepVal;
                startVal += stepVal * noff;
                length = Math.Max(length - noff, 0);
            }
            // The tail is then clipped against the dimension length (numel for 1-D data). With
            // start 1, step 2, length 8 and a limit of 10: 17 >= 10, noff = 7 / 2 = 3, and the
            // length becomes 5, giving indices 1, 3, 5, 7, 9.
            var lim = numdims == 1 ? numel.LongToInt() : this.length(dim);
            if(startVal + stepVal * length >= lim)
            {
                var noff = (startVal + stepVal * length - lim) / stepVal;
                length = Math.Max(length - noff, 0);
            }
        }

        /// <summary>
        /// Gather through sequence indices. Each dimension is described by start, step and clipped
        /// length, so no index vector is read on the device, and the result's shape is the clipped
        /// lengths.
        /// </summary>
        CuMatrix GetSliceBySequence(params CuMatrix[] indices)
        {
            var cuKernel = String.Format("cube{0}_slice_get_seq_{1}", indices.Length, "scalar");

            var fkStartv = new int[indices.Length];
            var fkStepv = new int[indices.Length];
            var fkLen = new int[indices.Length];

            for(var i=0;i<indices.Length;i++) ParseSequence(indices[i], i, out fkStartv[i], out fkStepv[i], out fkLen[i]);

            CuMatrix ret_matrix;

            var ptr = 0;
            using (var cmd = CuMgr.CreateCommand(CuPin.Get(this)))
            {
                ret_matrix = new CuMatrix(elemType, fkLen);
                cmd.Add(CuPin.Get(ret_matrix, true));
                cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);

                //! Access in-dim
                cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                // A single index addresses the matrix linearly, so its dimension is numel;
                // otherwise each dimension passes its own length.
                for (var i = 0; i < indices.Length; i++) 
                    cmd.SetParameter(ptr++, ParamTypes.Int, indices.Length == 1 ? numel.LongToInt() : this.length(i));
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);

                //! Access outdim
                cmd.SetParameter(ptr++, ParamTypes.IntPtr, ret_matrix.devicePtr);
                for (var i = 0; i < indices.Length; i++) 
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkLen[i]);
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);

                //! Start
                for (var i = 0; i < indices.Length; i++) 
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkStartv[i]);
                for (var i = 0; i < indices.Length; i++) 
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkStepv[i]);

                // The parameter count is set once all values are placed; an empty result skips the
                // launch below.
                cmd.SetNumParameters(ptr);

                //! NOTE: Launch with one dimensional grid
                if (ret_matrix.numel > 0)
                    cmd.Launch(1, Math.Min(Math2.NextPow2(ret_matrix.numel.LongToInt()), MIN_WORKDIM), 1);
            }

            return ret_matrix;
        }

        /// <summary>
        /// Scatters x into this matrix at sequence positions; x's dimensions give the kernel's
        /// sizes and the launch extent.
        /// </summary>
        void PutSliceBySequence(CuMatrix x, params CuMatrix[] indices)
        {
            var cuKernel = String.Format("cube{0}_slice_put_seq_{1}", indices.Length, "scalar");

            var fkStartv = new int[indices.Length];
            var fkStepv = new int[indices.Length];
            var fkLen = new int[indices.Length];

            for (var i = 0; i < indices.Length; i++) ParseSequence(indices[i], i, out fkStartv[i], out fkStepv[i], out fkLen[i]);

            var ptr = 0;
            // This matrix is pinned as the output and x as an input.
            using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x)))
            {
                cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);

                //! Access out-dim
                cmd.SetParameter(ptr++, ParamTypes.IntPtr, x.devicePtr);
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, indices.Length == 1 ? x.numel.LongToInt() : x.length(i));
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);

                //! Access in-dim
                cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, indices.Length == 1 ? numel.LongToInt() : length(i));
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);

                //! Start
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkStartv[i]);
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkStepv[i]);

                cmd.SetNumParameters(ptr);
                cmd.Launch(1, Math.Min(Math2.NextPow2(x.numel.LongToInt()), MIN_WORKDIM), 1);
            }
        }

        /// <summary>
        /// Fills the sequence positions with the constant x; the clipped lengths are passed last,
        /// and their product sets the launch size.
        /// </summary>
        void PutSliceConstBySequence(double x, params CuMatrix[] indices)
        {
            var cuKernel = String.Format("cube{0}_slice_put_const_seq_{1}", indices.Length, "scalar");

            var fkStartv = new int[indices.Length];
            var fkStepv = new int[indices.Length];
            var fkLen = new int[indices.Length];
            for (var i = 0; i < indices.Length; i++) ParseSequence(indices[i], i, out fkStartv[i], out fkStepv[i], out fkLen[i]);

            var ptr = 0;
            using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true)))
            {
                cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);

                //! Const
                cmd.SetParameter(ptr++, ParamTypes.Scalar, x);

                //! Access in-dim
                cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, indices.Length == 1 ? numel.LongToInt() : this.length(i));
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);

                //! Start
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkStartv[i]);
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkStepv[i]);

                //! Sequence lengths
                for (var i = 0; i < indices.Length; i++)
                    cmd.SetParameter(ptr++, ParamTypes.Int, fkLen[i]);

                cmd.SetNumParameters(ptr);
                cmd.Launch(1, Math.Min(Math2.NextPow2(fkLen.Prod()), MIN_WORKDIM), 1);
            }
        }

        /// <summary>
        /// N-D scatter of x into the positions selected by the index vectors. x must share the
        /// element type unless either side holds QValue cells, and the cached bounds are widened by
        /// x's bounds afterwards.
        /// </summary>
        public void PutSlice(CuMatrix[] indices, CuMatrix x, BoundaryExtensionModes boundExt)
        {
            if(indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if(indices.Length < numdims) 
                throw new InvalidOperationException(String.Format("The number of indices should be at least {0}!", numdims));
            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId)) throw new InvalidOperationException("Indices should be of the same type!");
            if (x.elemTypeId != this.elemTypeId && x.elemTypeId != MatrixElemTypeId.QValue && this.elemTypeId != MatrixElemTypeId.QValue)
                throw new InvalidOperationException(String.Format("Type mismatch for slice assignment operation ({0} = {1})!", this.GetTypeInfo(), x.GetTypeInfo()));

            var cctIndices = indices.Length;

            if (AllocInDeviceMem(ElemSize, indices.Map(ind => ind.numel.LongToInt())))
            {
                if ((elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double) && cctIndices < 6)
                {
                    if (indices.All(index => index.IsSequenceInCPUMem))
                    {
                        PutSliceBySequence(x, indices);
                        UpdateMinMax(x.minValue, x.maxValue);
                        return;
                    }

                    var cuKernel = String.Format("cube{3}_slice_put_{2}{0}_{1}", ElemTypeString, indices[0].ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty, cctIndices);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x)))
                    {
                        for (var i = 0; i < indices.Length; i++)
                            cmd.Add(CuPin.Get(indices[i]));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);

                        var x_dims = x.dims;
                        // When x has fewer dimensions than there are indices, singleton indices
                        // get a length-1 dimension and the other indices take x's dimensions in
                        // order. Indices of lengths [1, 5, 3] with a 5×3 x give [1, 5, 3].
                        if (x.numdims < cctIndices)
                        {
                            x_dims = new int[cctIndices];
                            var xcount = 0;
                            for (var i = 0; i < indices.Length; i++)
                            {
                                if (indices[i].numel == 1) x_dims[i] = 1;
                                else x_dims[i] = x.length(xcount++);
                            }
                        }

                        var ptr = 0;
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, x.devicePtr);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.Int, x_dims[i]);
                        if (CuEngine.CUDA64 && (cctIndices & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.Int, dims[i]);
                        if (CuEngine.CUDA64 && (cctIndices & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.IntPtr, indices[i].devicePtr);

                        cmd.SetNumParameters(ptr);
                        // The launch is sized by x's element count.
                        cmd.Launch(1, Math.Min(Math2.NextPow2(x.numel.LongToInt()), MIN_WORKDIM), 1);
                    }
                    goto exit;
                }
            }

            // CPU path with the sequences completed on the host.
            PutSliceUnchecked(indices.Map(index => index.CompleteFakeSeq()), x, boundExt);

exit:
            UpdateMinMax(x.minValue, x.maxValue);
        }

        /// <summary>
        /// True when a sequence index covers 0..dim-1 according to its cached bounds. Missing
        /// bounds compare as -1, so an index without bounds never qualifies.
        /// </summary>
        private bool IsFullSlice(CuMatrix indices, int dim)
        {
            return indices.isSequence && (indices.minValue ?? -1.0) == 0 && (indices.maxValue ?? -1.0) == (dim - 1);
        }

        /// <summary>
        /// Fills the positions selected by the index vectors with the constant x, then widens the
        /// bounds to include x.
        /// </summary>
        public void PutSliceConstant(CuMatrix[] indices, double x, BoundaryExtensionModes boundExt)
        {
            if(indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId)) throw new InvalidOperationException("Indices should be of the same type!");
            if(indices.Length < numdims) 
                throw new InvalidOperationException(String.Format("The number of indices should be at least {0}!", numdims));

            var cctIndices = indices.Length;

            if (AllocInDeviceMem(ElemSize, indices.Map(ind => ind.numel.LongToInt())))
            {
                if ((elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double) && cctIndices < 6)
                {
                    if (indices.All(index => index.IsSequenceInCPUMem))
                    {
                        PutSliceConstBySequence(x, indices);
                        UpdateMinMax(x, x);
                        return;
                    }

                    var cuKernel = String.Format("cube{3}_slice_put_const_{2}{0}_{1}", ElemTypeString, indices[0].ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty, cctIndices);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true)))
                    {
                        for (var i = 0; i < indices.Length; i++)
                            cmd.Add(CuPin.Get(indices[i]));

                        var ptr = 0;
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetParameter(ptr++, ParamTypes.Scalar, x);
                        // Each index contributes its own length here, in place of the source
                        // dimensions passed by the matrix scatter.
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.Int, indices[i].numel);
                        if (CuEngine.CUDA64 && (cctIndices & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);
                        cmd.SetParameter(ptr++, ParamTypes.IntPtr, devicePtr);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.Int, dims[i]);
                        if (CuEngine.CUDA64 && (cctIndices & 1) > 0) cmd.SetParameter(ptr++, ParamTypes.Int, 0x0);
                        for (var i = 0; i < cctIndices; i++) cmd.SetParameter(ptr++, ParamTypes.IntPtr, indices[i].devicePtr);

                        cmd.SetNumParameters(ptr);
                        // The launch covers the product of the index lengths.
                        cmd.Launch(1, Math.Min(Math2.NextPow2(indices.Map(ind => ind.numel.LongToInt()).Prod()), MIN_WORKDIM), 1);
                    }

                    goto exit;
                }
            }

            PutSliceConstantUnchecked(indices.Map(index => index.CompleteFakeSeq()), x, boundExt);

exit:
            //! Update minimum maximum here, especially if isSequence becomes false
            UpdateMinMax(x, x);
        }

        //! Marshalling
        private struct MarshallableCube
        {
            /// <summary>
            /// Device record of one nested-matrix cell: the child's device pointer and three int32
            /// dimensions, laid out as GetElemSizeFor's cell entry. TransferToDeviceMemory writes
            /// it with Marshal.StructureToPtr.
            /// </summary>
            public CUdeviceptr ptr;
            public int dim1, dim2, dim3;
        }

        private struct MarshallableFunctionPointer
        {
            /// <summary>
            /// Device record of one function-pointer cell: the code pointer and the closure
            /// pointer, the two pointers GetElemSizeFor counts.
            /// </summary>
            public CUdeviceptr ptr;
            public CUdeviceptr closureVars;
        }

        /// <summary>
        /// Copies the current Matrix to an OpenGL texture. If the texture resolution does not match it is resized. 
        /// </summary>
        /// <param name="texTarget"></param>
        /// <param name="bufferId"></param>
        /// <param name="textureId"></param>
        /// <param name="transferData"></param>
        /// <remarks>
        /// This function uses CUDA OpenGL interoperability by mapping the texture pixel buffer into CUDA memory...
        /// </remarks>
        public override void CopyToOpenGLTexture(OpenTK.Graphics.OpenGL.TextureTarget texTarget, uint bufferId, uint textureId, ref ICopyToOpenGLTextureData transferData)
        {
            // The last dimension is read as the channel count: 3 gives RGB, 4 gives RGBA, and
            // anything else luminance. A 480×640×3 image becomes an RGB texture 640 wide and 480
            // high.
            var nchannels = dims[numdims - 1];
            var internalFormat = (nchannels == 3) ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgb : (nchannels == 4) ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba : OpenTK.Graphics.OpenGL.PixelInternalFormat.Luminance;
            var format = (nchannels == 3) ? OpenTK.Graphics.OpenGL.PixelFormat.Rgb : (nchannels == 4) ? OpenTK.Graphics.OpenGL.PixelFormat.Rgba : OpenTK.Graphics.OpenGL.PixelFormat.Luminance;

            // The interop path needs current device data and driver support; otherwise the base
            // class uploads from the host.
            if ((flags & CuMemFlags.InDeviceMemory) == 0 || (flags & CuMemFlags.DirtyInSysMem) > 0 || !CuMgr.Engine.supportsOpenGLInterop)
            {
                base.CopyToOpenGLTexture(texTarget, bufferId, textureId, ref transferData);
                return;
            }

            OpenTK.Graphics.OpenGL.PixelType elemType;

            var tdata = transferData as CopyToOpenGLTextureData;
            // Interop state is tied to a buffer id; a different buffer disposes the old
            // registration and registers the new one.
            if (tdata == null || tdata.BufferId != bufferId)
            {
                if (tdata != null) tdata.Dispose();
                transferData = tdata = new CopyToOpenGLTextureData(bufferId);
            }

            var buffer_resource = tdata.GraphicsResource;

            var isHwSupported = CuMgr.RuntimeSettings.UseHW16bitFloatTextures;

            // OpenGL pixel type per element type. Float data becomes half precision when hardware
            // half textures are enabled or the data is already Half, and 32-bit float otherwise.
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8:
                    elemType = OpenTK.Graphics.OpenGL.PixelType.Byte;
                    break;
                case MatrixElemTypeId.UInt8:
                    elemType = OpenTK.Graphics.OpenGL.PixelType.UnsignedByte;
                    break;
                case MatrixElemTypeId.Int16:
                    elemType = OpenTK.Graphics.OpenGL.PixelType.Short;
                    break;
                case MatrixElemTypeId.UInt16:
                    elemType = OpenTK.Graphics.OpenGL.PixelType.UnsignedShort;
                    break;
                case MatrixElemTypeId.Int32:
                    elemType = OpenTK.Graphics.OpenGL.PixelType.Int;
                    break;
                case MatrixElemTypeId.UInt32:
                    elemType = OpenTK.Graphics.OpenGL.PixelType.UnsignedInt;
                    break;
                case MatrixElemTypeId.Single:
                case MatrixElemTypeId.Double:
                case MatrixElemTypeId.Half:
                    if (isHwSupported || elemTypeId == MatrixElemTypeId.Half)
                    {
                        internalFormat = (nchannels == 3)
                                             ? OpenTK.Graphics.OpenGL.PixelInternalFormat.
                                                   Rgb16f
                                             : (nchannels == 4)
                                                   ? OpenTK.Graphics.OpenGL.PixelInternalFormat.
                                                         Rgba16f
                                                   : (OpenTK.Graphics.OpenGL.PixelInternalFormat)OpenTK.Graphics.OpenGL.All.
                                                         Luminance16fArb;
                        elemType = OpenTK.Graphics.OpenGL.PixelType.HalfFloat;
                    }
                    else
                    {
                        internalFormat = (nchannels == 3)
                                             ? OpenTK.Graphics.OpenGL.PixelInternalFormat.
                                                   Rgb32f
                                             : (nchannels == 4)
                                                   ? OpenTK.Graphics.OpenGL.PixelInternalFormat.
                                                         Rgba32f
                                                   : (OpenTK.Graphics.OpenGL.PixelInternalFormat)OpenTK.Graphics.OpenGL.All.
                                                         Luminance32fArb;
                        elemType = OpenTK.Graphics.OpenGL.PixelType.Float;
                    }
                    break;
                default: throw new NotSupportedException("(copy_to_opengl) Datatype not supported!");
            }

            var matrixDataBuffer = new CUdeviceptr();
            var size = new SizeT(0);

            //! Map the buffer meant to be used as a texture into CUDA, cast it to a float pointer
            CuMgr.cuda.LastError = CUDADriver.cuGraphicsMapResources(1,ref buffer_resource, default(CUstream));
            // While mapped, the pixel buffer is reachable by CUDA at matrixDataBuffer; it is
            // unmapped below before OpenGL reads it.
            CuMgr.cuda.LastError = CUDADriver.cuGraphicsResourceGetMappedPointer(ref matrixDataBuffer, ref size, buffer_resource);

            //! Convert to float the texture type
            if (elemTypeId != MatrixElemTypeId.Double && !(elemTypeId == MatrixElemTypeId.Single && isHwSupported))
            {
                // No conversion is needed for integer types, Half data, or Single data without
                // half textures, so the bytes are copied as they are.
                CuMgr.cuda.CopyDeviceToDevice(devicePtr, matrixDataBuffer, (SizeT)(numel * ElemSize));
            }
            else
            {
                using (var cmd = CuMgr.CreateCommand())
                {
                    string cuKernelName;
                    // Conversion kernels: Single or Double to half when half textures are enabled,
                    // Double to float otherwise.
                    if (isHwSupported && elemTypeId == MatrixElemTypeId.Single)
                        cuKernelName = "convert_float_to_half";
                    else if (isHwSupported && elemTypeId == MatrixElemTypeId.Double)
                        cuKernelName = "convert_double_to_half";
                    else cuKernelName = "convert_double_to_float";

                    cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernelName);
                    cmd.SetNumParameters(4);
                    cmd.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    cmd.SetParameter(1, ParamTypes.IntPtr, matrixDataBuffer);
                    cmd.SetParameter(2, ParamTypes.Int, dim1);
                    // The kernel sees dim1 rows of numel / dim1 elements, so a 480×640×3 image is
                    // processed as 480 × 1920.
                    cmd.SetParameter(3, ParamTypes.Int, numel.LongToInt() / dim1);
                    cmd.SharedMemorySize = 0;
                    CheckDimensionsAndLaunch(cmd, dim1, numel.LongToInt() / dim1, 1);
                }
            }

            //! Unmap the OGL buffer
            CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnmapResources(1,ref buffer_resource, default(CUstream));

            // With a pixel unpack buffer bound, the null data pointer in the TexImage calls below
            // is an offset of 0 into that buffer, so the texture is filled from the data CUDA
            // wrote.
            OpenTK.Graphics.OpenGL.GL.BindBuffer(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, bufferId);

            //! Fill the texture
            OpenTK.Graphics.OpenGL.GL.BindTexture(texTarget, textureId);
            
            // Linear filtering with edge clamping in both directions.
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMinFilter, (int)OpenTK.Graphics.OpenGL.TextureMagFilter.Linear);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMagFilter, (int)OpenTK.Graphics.OpenGL.TextureMagFilter.Linear);

            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureWrapS, (int)OpenTK.Graphics.OpenGL.TextureWrapMode.ClampToEdge);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureWrapT, (int)OpenTK.Graphics.OpenGL.TextureWrapMode.ClampToEdge);

            if (texTarget == OpenTK.Graphics.OpenGL.TextureTarget.Texture2D ||
                texTarget == OpenTK.Graphics.OpenGL.TextureTarget.TextureRectangle)
            {
                var resident = false;
                var texHeight = 0; var texWidth = 0;
                // Residency tells whether the texture already has storage whose size can be
                // queried.
                OpenTK.Graphics.OpenGL.GL.AreTexturesResident(1, ref textureId, out resident);
                if (resident)
                {
                    OpenTK.Graphics.OpenGL.GL.GetTexLevelParameter(texTarget, 0, OpenTK.Graphics.OpenGL.GetTextureParameter.TextureWidth, out texWidth);
                    OpenTK.Graphics.OpenGL.GL.GetTexLevelParameter(texTarget, 0, OpenTK.Graphics.OpenGL.GetTextureParameter.TextureHeight, out texHeight);
                }

                // Unpack alignment 1 lets rows of any byte length, such as 3-byte RGB rows of odd
                // width, be read tightly packed.
                OpenTK.Graphics.OpenGL.GL.PixelStore(OpenTK.Graphics.OpenGL.PixelStoreParameter.UnpackAlignment, 1);

                //! Sub-update the texture if dimensions match
                if (resident && texHeight == dim1 && texWidth == dim2)
                    OpenTK.Graphics.OpenGL.GL.TexSubImage2D(texTarget, 0, 0, 0, dim2, dim1, format, elemType, System.IntPtr.Zero); //! Matrix dimensions will be flipped
                else
                    OpenTK.Graphics.OpenGL.GL.TexImage2D(texTarget, 0, internalFormat, dim2, dim1, 0, format, elemType, System.IntPtr.Zero);
            }
            else if (texTarget == OpenTK.Graphics.OpenGL.TextureTarget.Texture3D)
            {
                //! Fortran-order for textures...
                OpenTK.Graphics.OpenGL.GL.PixelStore(OpenTK.Graphics.OpenGL.PixelStoreParameter.UnpackAlignment, 1);
                // For volumes, the fastest axis dim3 is the width and dim1 the depth.
                OpenTK.Graphics.OpenGL.GL.TexImage3D(texTarget, 0, internalFormat, dim3, dim2, dim1, 0, format, elemType, System.IntPtr.Zero);
            }

            OpenTK.Graphics.OpenGL.GL.BindTexture(texTarget, 0);
            OpenTK.Graphics.OpenGL.GL.BindBuffer(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, 0);

            //! NOTE: once the texture is copied, the device buffer will be invalid
            if (transferData != null) transferData.Dispose();
            // The registration made for this call is disposed before returning, so the next call
            // registers the buffer again.
            transferData = null;
        }

        /// <summary>
        /// Holds the CUDA registration of an OpenGL pixel buffer, registered in the constructor and
        /// unregistered in Dispose, where a CUDAException is swallowed so disposal does not throw
        /// for it.
        /// </summary>
        private class CopyToOpenGLTextureData : ICopyToOpenGLTextureData, IDisposable
        {
            private uint bufferId;
            private CUGraphicsResource graphicsResource;

            public CopyToOpenGLTextureData(uint bufferId)
            {
                this.bufferId = bufferId;

                //! Create a OpenGL buffer mapping
                CuMgr.cuda.LastError = CUOpenGLDriver.cuGraphicsGLRegisterBuffer(ref graphicsResource, bufferId, CUGraphicsRegisterFlags.None);
            }

            public void Dispose()
            {
                //! Unregister the buffer - destroy the interop mapping
                try
                {
                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnregisterResource(graphicsResource);
                }
                catch (CUDAException )
                {
                }
            }

            public uint BufferId { get { return bufferId; } }
            public CUGraphicsResource GraphicsResource { get { return graphicsResource; } }
        }

        /// <summary>
        /// Releasing the resources used by this Matrix.
        /// </summary>
        public override void Dispose()
        {
        	// Base cleanup runs first. The flags guard then frees the unmanaged view, the device
        	// buffer and the CUDA array once; a second call finds CuMemFlags.None and does nothing
        	// more.
        	base.Dispose();

            if (flags != CuMemFlags.None)
            {
                //! Free all allocated memory
                if ((flags & CuMemFlags.InUnmanagedMemory) > 0)
                    unsafeArray = null;
                if (devicePtr != default(CUdeviceptr))
                {
                    var engine = CuMgr.Engine;
                    // Without an engine, as after shutdown, the device buffer is not freed here.
                    if (engine != null)
                        engine.Free(typeof (byte), ref devicePtr, CalculateAllocationSizeBytes(), flags);
                }

                if (arrayPtr.Pointer != IntPtr.Zero)
                {
                    var engine = CuMgr.Engine;
                    if (engine != null)
                        engine.textureMemoryMgr.FreeArray(arrayPtr, numdims);
                    arrayPtr = default(CUarray);
                }

                // None is the disposed marker checked by IsDisposed, ToString and
                // TransferToDeviceMemory.
                flags = CuMemFlags.None;
                total_count--;
            }
        }

        public override bool IsDisposed
        {
            get
            {
                return flags == CuMemFlags.None;
            }
        }

        public override string ToString()
        {
            if (flags == CuMemFlags.None) return "[DISPOSED]";
            return base.ToString();
        }

        /// <summary>
        /// Size-based launches in this class go through this wrapper, which calls
        /// LaunchAllowOversizing with the requested extent.
        /// </summary>
        static void CheckDimensionsAndLaunch(CuCommand cmd, int dim1, int dim2, int dim3)
        {
            cmd.LaunchAllowOversizing(dim1, dim2, dim3);
        }

        #region IPinnableObject

        private long CalculateAllocationSizeBytes()
        {
            // Device bytes are element size times count, so 100×100 doubles take 80,000 bytes; for
            // cell types ElemSize is the marshalled record size.
            return ElemSize * numel;
        }

        long IPinnableObject.EstimateMemoryFootprint()
        {
            return CalculateAllocationSizeBytes();
        }

        /// <summary>
        /// Allocates the device buffer. When it is pinned host or unified memory, the same address
        /// also becomes the unmanaged host array, so host and device share the bytes.
        /// </summary>
        void IPinnableObject.AcquireDeviceResources()
        {
            var engine = CuMgr.Engine;

            devicePtr = engine.Allocate(typeof(byte), CalculateAllocationSizeBytes(), this, flags);

            switch (engine.memoryMgr.AllocatorType)
            {
                // Under the pinned allocator, PinnedHostMem is set and the returned address is
                // wrapped as the host-side unmanaged array.
                case CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory:
                    flags |= CuMemFlags.PinnedHostMem;
                    unsafeArray = new PinnedHostMemUnsafeArray(new IntPtr((long)(ulong)devicePtr), numel, numel * ElemSize, false);
                    break;
                case CuMemoryMgr.AllocatorTypes.UnifiedMemory:
                    // An explicit pinned request wins over the unified allocator.
                    if((flags & CuMemFlags.PinnedHostMem) > 0)
                        goto case CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory;

                    flags |= CuMemFlags.UnifiedMem;
                    unsafeArray = new PinnedHostMemUnsafeArray(new IntPtr((long)(ulong)devicePtr), numel, numel * ElemSize, false);

                    engine.Synchronize();
                    break;
                default:
                    // The default allocator still honours a per-matrix pinned or unified request
                    // by jumping to those cases.
                    if((flags & CuMemFlags.PinnedHostMem) > 0)
                        goto case CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory;
                    if((flags & CuMemFlags.UnifiedMem) > 0)
                        goto case CuMemoryMgr.AllocatorTypes.UnifiedMemory;
                    break;
            }

            //! Zero all addresses for "nested" memory setups (we are lost if GC hits while not all addresses are initialized)
            if(numel > 0)
                if (elemTypeId == MatrixElemTypeId.Matrix || elemTypeId == MatrixElemTypeId.ComplexMatrix || elemTypeId == MatrixElemTypeId.TypedObjectPtr)
                    CuMgr.cuda.ZeroDeviceMemory(devicePtr, (byte)0, (SizeT)(numel*ElemSize));
        }

        /// <summary>
        /// Frees the allocated device resources
        /// </summary>
        void IPinnableObject.DisposeDeviceResources()
        {
            //! NOTE: Device/Texture memory is recent, send the updated memory into the host memory
            TestAccess(CuMemFlags.InSystemMemory);

            // The host copy is refreshed first, so no data lives only on the device. The unmanaged
            // view is then dropped, because with pinned or unified memory it aliases the buffer
            // being freed.
            if ((flags & CuMemFlags.InUnmanagedMemory) > 0)
                unsafeArray = null;
            
            // InDeviceMemory and InUnmanagedMemory are cleared, so later accesses reallocate and
            // copy instead of using freed memory.
            this.flags &= ~(CuMemFlags.InDeviceMemory | CuMemFlags.InUnmanagedMemory);

            if (devicePtr != default(CUdeviceptr))
                CuMgr.Engine.Free(typeof(byte), ref devicePtr, CalculateAllocationSizeBytes(), flags);
        }

        /// <summary>
        /// Frees the CPU resources. (Note: the data is first transferred to the device)
        /// </summary>
        public void DisposeCpuResources()
        {
            // Reference, cell, function-pointer, marshalled and string element types cannot drop
            // their host array, since the device table is rebuilt from the objects it holds.
            if (elemTypeId == MatrixElemTypeId.Matrix ||
                elemTypeId == MatrixElemTypeId.ComplexMatrix ||
                elemTypeId == MatrixElemTypeId.FunctionPointer ||
                elemTypeId == MatrixElemTypeId.QValue ||
                elemTypeId == MatrixElemTypeId.TypedObjectPtr ||
                elemTypeId == MatrixElemTypeId.UntypedObject ||
                elemTypeId == MatrixElemTypeId.String ||
                elemTypeId == MatrixElemTypeId.TypedObject)
                throw new InvalidOperationException("For this matrix, the CPU resources cannot be freed!");

            // The device copy is made current first; then the host array is dropped and
            // InSystemMemory cleared, so the next BeginRead reallocates and copies back.
            TestAccess(CuMemFlags.InDeviceMemory);
            this.flags &= ~CuMemFlags.InSystemMemory;
            this.elem = null;
        }

        void IPinnableObject.SetDirtyInDeviceMemory()
        {
            SetDirty(CuMemFlags.DirtyInDevMem);
        }

        void IPinnableObject.SetDirtyInTextureMemory()
        {
            SetDirty(CuMemFlags.DirtyInTextureMem);
        }

        void IPinnableObject.SetDirtyInSystemMemory()
        {
            SetDirty(CuMemFlags.DirtyInSysMem);
        }

        public CuMemFlags MemFlags
        {
            get { return flags; }
        }

        void IPinnableObject.InternalAddRef() 
        { 
            Addref(); 
        }

        void IPinnableObject.InternalReleaseRef() 
        { 
            Release(); 
        }

        /// <summary>
        /// With pinned host memory enabled, unmanaged arrays come from the engine's pinned memory
        /// manager, so host-to-device copies from them start from page-locked memory.
        /// </summary>
        protected override ICpuUnsafeArray AllocUnsafeArray(Type elemType, long numel, long size, bool pinned)
        {
            if(CuMgr.Engine.settings.EnableCUDAPinnedHostMemory)
                return new CuPinnedUnsafeArray(CuMgr.Engine.pinnedMemoryMgr, elemType, numel, size, pinned, this);
            
            return base.AllocUnsafeArray(elemType, numel, size, pinned);
        }

        /// <summary>
        /// Transfers the data to managed memory. If the memory was allocated in unified or pinned memory, the device (or stream) is synchronized first.
        /// </summary>
        public void TransferToManagedMemory(CuStream stream)
        {
            // Marks the unmanaged view dirty and, when host and device share memory, waits for
            // pending device work: the whole device for unified memory, the given or default
            // stream for pinned memory. It then copies into the managed array.
            if (unsafeArray != null) unsafeArray.IsDirty = true;

            //! TFrom the cuda manual: "Before any CPU or GPU code that references data allocated via cudaMallocManaged() 
            //!     is called, API calls executed on a stream without the flag cudaStreamSingle require synchronization 
            //!     to ensure that any GPU kernels have completed."
            if ((this.flags & CuMemFlags.UnifiedMem) > 0)
                CuMgr.Engine.Synchronize();
            else if ((this.flags & CuMemFlags.PinnedHostMem) > 0)
            {
                if (stream == null)
                    CuMgr.Engine.SynchronizeDefaultStream();
                else
                    stream.Synchronize();
            }
            
            base.TransferToManagedMemory();
            flags &= ~CuMemFlags.DirtyInUnmanagedMem;
            // DirtyInSysMem makes the next device access push the managed copy out;
            // TransferToSystemMemory clears it again when it is the caller.
            flags |= CuMemFlags.InSystemMemory | CuMemFlags.DirtyInSysMem;
        }

        public sealed override void TransferToManagedMemory()
        {
            TransferToManagedMemory(null);
        }

        /// <summary>
        /// Copies the managed array into the unmanaged one, after which the host copy is no longer
        /// dirty. With unified memory the unmanaged array is the device buffer, so InDeviceMemory
        /// is set too.
        /// </summary>
        public override void TransferToUnmanagedMemory(bool nocopy)
        {
            if (unsafeArray != null) unsafeArray.NeedsUpdate = true;

            base.TransferToUnmanagedMemory(false);
            flags &= ~CuMemFlags.DirtyInSysMem;
            flags |= CuMemFlags.InUnmanagedMemory;

            if ((flags & CuMemFlags.UnifiedMem) > 0)
                flags |= CuMemFlags.InDeviceMemory;
        }

        int IPinnableObject.GetOid()
        {
            return oid;
        }

        public override string DebugInfoToString(bool decRef)
        {
            return base.DebugInfoToString(decRef) + String.Format(" GPU pointer: {0}", (UIntPtr) devicePtr);
        }

#endregion

        #region Slice access operations

        /// <summary>
        /// 1-D gather by one index vector; the result length equals the index count, shaped by
        /// ReshapeVectorDims.
        /// </summary>
        public CuMatrix GetSlice(CuMatrix indices, BoundaryExtensionModes boundExt)
        {
            if (numdims != 1) throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if(indices.numdims != 1) throw new InvalidOperationException("Index argument should be a 1-D vector!");

            CuMatrix result; var numel = indices.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, numel) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    //! The faked sequence directly accesses only the first element, still the simple CUDA is preferred due to its speed.
                    if (indices.IsSequenceInCPUMem)
                        return GetSliceBySequence(indices);

                    // Kernel parameters: source pointer and length, result pointer and length,
                    // index pointer and count. Float data with int indices and no zero extension
                    // uses vector_slice_get_scalar_int.
                    var cuKernel = String.Format("vector_slice_get_{2}{0}_{1}", ElemTypeString, indices.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this), CuPin.Get(indices))) 
                    {
                        result = new CuMatrix(elemType, ReshapeVectorDims(numel));
                        cmd.Add(CuPin.Get(result, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(6);
                        cmd.SetParameter(0, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(1, ParamTypes.Int, this.numel.LongToInt());
                        cmd.SetParameter(2, ParamTypes.IntPtr, result.deviceptr);
                        cmd.SetParameter(3, ParamTypes.Int, result.numel.LongToInt());
                        cmd.SetParameter(4, ParamTypes.IntPtr, indices.deviceptr);
                        cmd.SetParameter(5, ParamTypes.Int, numel);

                        CheckDimensionsAndLaunch(cmd, 1, numel, 1);
                    }

                    goto exit;
                }
            }

            // CPU path with the index completed on the host.
            var matrix = GetSliceUnchecked(indices.CompleteFakeSeq(), boundExt);
            result = new CuMatrix(matrix.elemType, matrix.raw, ReshapeVectorDims(numel));
            exit: return result;
        }

        /// <summary>
        /// 2-D gather producing a sizeX × sizeY result, one row per entry of indices1 and one
        /// column per entry of indices2; both index vectors must share an element type.
        /// </summary>
        public CuMatrix GetSlice(CuMatrix indices1, CuMatrix indices2, BoundaryExtensionModes boundExt)
        {
            if (numdims > 2) throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices1.elemTypeId != indices2.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            CuMatrix result;
            var sizeX = indices1.numel.LongToInt();
            var sizeY = indices2.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, sizeX, sizeY) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    //! The faked sequence directly accesses only the first element, still the simple CUDA is preferred due to its speed.
                    if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem)
                        return GetSliceBySequence(indices1, indices2);

                    var cuKernel = String.Format("matrix_slice_get_{2}{0}_{1}", ElemTypeString, indices1.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this), CuPin.Get(indices1), CuPin.Get(indices2)))
                    {
                        result = new CuMatrix(elemType, sizeX, sizeY);
                        cmd.Add(CuPin.Get(result, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(10);
                        cmd.SetParameter(0, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(1, ParamTypes.Int, dim1);
                        cmd.SetParameter(2, ParamTypes.Int, dim2);
                        cmd.SetParameter(3, ParamTypes.IntPtr, result.deviceptr);
                        cmd.SetParameter(4, ParamTypes.Int, result.dim1);
                        cmd.SetParameter(5, ParamTypes.Int, result.dim2);
                        cmd.SetParameter(6, ParamTypes.IntPtr, indices1.deviceptr);
                        cmd.SetParameter(7, ParamTypes.IntPtr, indices2.deviceptr);
                        cmd.SetParameter(8, ParamTypes.Int, sizeX);
                        cmd.SetParameter(9, ParamTypes.Int, sizeY);

                        // Launched over the sizeX × sizeY result grid.
                        CheckDimensionsAndLaunch(cmd, sizeX, sizeY, 1);
                    }

                    goto exit;
                }
            }

            var ret = GetSliceUnchecked(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), boundExt);
            result = new CuMatrix(ret.elemType, ret.raw, sizeX, sizeY);
            exit: return result;
        }

        /// <summary>
        /// 3-D gather; same scheme with a third index vector and a sizeX × sizeY × sizeZ result.
        /// </summary>
        public CuMatrix GetSlice(CuMatrix indices1, CuMatrix indices2, CuMatrix indices3, BoundaryExtensionModes boundExt)
        {
            if (numdims > 3) throw new InvalidOperationException("This operation is only allowed for 3-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            CuMatrix result;
            var sizeX = indices1.numel.LongToInt();
            var sizeY = indices2.numel.LongToInt();
            var sizeZ = indices3.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, sizeX, sizeY, sizeZ) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    //! The 3-D faked sequence directly accesses only the first three elements, still the simple CUDA is preferred due to its speed.
                    if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem && indices3.IsSequenceInCPUMem)
                        return GetSliceBySequence(indices1, indices2, indices3);
 
                    var cuKernel = String.Format("cube_slice_get_{2}{0}_{1}", ElemTypeString, indices1.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this), CuPin.Get(indices1), CuPin.Get(indices2), CuPin.Get(indices3)))
                    {
                        result = new CuMatrix(elemType, sizeX, sizeY, sizeZ);
                        cmd.Add(CuPin.Get(result, true));

                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(14);
                        cmd.SetParameter(0, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(1, ParamTypes.Int, dim1);
                        cmd.SetParameter(2, ParamTypes.Int, dim2);
                        cmd.SetParameter(3, ParamTypes.Int, dim3);
                        cmd.SetParameter(4, ParamTypes.IntPtr, result.deviceptr);
                        cmd.SetParameter(5, ParamTypes.Int, result.dim1);
                        cmd.SetParameter(6, ParamTypes.Int, result.dim2);
                        cmd.SetParameter(7, ParamTypes.Int, result.dim3);
                        cmd.SetParameter(8, ParamTypes.IntPtr, indices1.deviceptr);
                        cmd.SetParameter(9, ParamTypes.IntPtr, indices2.deviceptr);
                        cmd.SetParameter(10, ParamTypes.IntPtr, indices3.deviceptr);
                        cmd.SetParameter(11, ParamTypes.Int, sizeX);
                        cmd.SetParameter(12, ParamTypes.Int, sizeY);
                        cmd.SetParameter(13, ParamTypes.Int, sizeZ);

                        CheckDimensionsAndLaunch(cmd, sizeX, sizeY, sizeZ);
                    }

                    goto exit;
                }
            }

            var ret = GetSliceUnchecked(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), indices3.CompleteFakeSeq(), boundExt);
            result = new CuMatrix(ret.elemType, ret.raw, sizeX, sizeY, sizeZ);
            exit: return result;
        }

        /// <summary>
        /// 1-D scatter. x must have as many elements as the index vector and a matching element
        /// type unless either holds QValue cells; the cached bounds widen by x's bounds.
        /// </summary>
        public void PutSlice(CuMatrix indices, CuMatrix x, BoundaryExtensionModes boundExt)
        {
            if (numdims != 1) throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1) throw new InvalidOperationException("Index argument should be a 1-D vector!");
            if (x.elemTypeId != this.elemTypeId && x.elemTypeId != MatrixElemTypeId.QValue && this.elemTypeId != MatrixElemTypeId.QValue)
                throw new InvalidOperationException("Type mismatch for slice assignment operation!");
            if (indices.numel != x.numel) throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");

            var numel = indices.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, numel) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (indices.IsSequenceInCPUMem)
                    {
                        PutSliceBySequence(x, indices);
                        UpdateMinMax(x.minValue, x.maxValue);
                        return;
                    }

                    var cuKernel = String.Format("vector_slice_put_{2}{0}_{1}", ElemTypeString, indices.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x), CuPin.Get(indices)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(6);
                        cmd.SetParameter(0, ParamTypes.IntPtr, x.deviceptr);
                        cmd.SetParameter(1, ParamTypes.Int, x.numel.LongToInt());
                        cmd.SetParameter(2, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(3, ParamTypes.Int, this.numel.LongToInt());
                        cmd.SetParameter(4, ParamTypes.IntPtr, indices.deviceptr);
                        cmd.SetParameter(5, ParamTypes.Int, numel);

                        CheckDimensionsAndLaunch(cmd, 1, numel, 1);
                    }

                    goto exit;
                }
            }

            PutSliceUnchecked(indices.CompleteFakeSeq(), x, boundExt);

exit:
            UpdateMinMax(x.minValue, x.maxValue);
        }

        public void PutSlice(CuMatrix indices1, CuMatrix indices2, CuMatrix x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 2) throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices1.elemTypeId != indices2.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");
            if (x.elemTypeId != this.elemTypeId && x.elemTypeId != MatrixElemTypeId.QValue && this.elemTypeId != MatrixElemTypeId.QValue)
                throw new InvalidOperationException("Type mismatch for slice assignment operation!");
            // Accepted shapes of x: a 2-D block of exactly indices1 × indices2 with no third
            // dimension, or a vector when one index has length 1 and the other matches its length.
            // Indices of lengths 1 and 5 accept a 5-element vector.
            if ((x.numdims > 1 && (indices1.numel != x.dim1 || indices2.numel != x.dim2 || x.dim3 != 1)) ||
                (x.numdims == 1 && (indices1.numel != x.numel || indices2.numel != 1) && (indices2.numel != x.numel || indices1.numel != 1))) 
                    throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");

            var sizeX = indices1.numel.LongToInt();
            var sizeY = indices2.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, sizeX, sizeY) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem)
                    {
                        PutSliceBySequence(x, indices1, indices2);
                        UpdateMinMax(x.minValue, x.maxValue);
                        return;
                    }

                    var cuKernel = String.Format("matrix_slice_put_{2}{0}_{1}", ElemTypeString, indices1.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x), CuPin.Get(indices1), CuPin.Get(indices2)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(10);
                        cmd.SetParameter(0, ParamTypes.IntPtr, x.deviceptr);
                        cmd.SetParameter(1, ParamTypes.Int, x.dim1);
                        cmd.SetParameter(2, ParamTypes.Int, x.dim2);
                        cmd.SetParameter(3, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(4, ParamTypes.Int, dim1);
                        cmd.SetParameter(5, ParamTypes.Int, dim2);
                        cmd.SetParameter(6, ParamTypes.IntPtr, indices1.deviceptr);
                        cmd.SetParameter(7, ParamTypes.IntPtr, indices2.deviceptr);
                        cmd.SetParameter(8, ParamTypes.Int, sizeX);
                        cmd.SetParameter(9, ParamTypes.Int, sizeY);

                        CheckDimensionsAndLaunch(cmd, sizeX, sizeY, 1);
                    }

                    goto exit;
                }
            }

            PutSliceUnchecked(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), x, boundExt);

exit:
            UpdateMinMax(x.minValue, x.maxValue);
        }

        /// <summary>
        /// 3-D scatter with the same type rules as the other PutSlice forms.
        /// </summary>
        public void PutSlice(CuMatrix indices1, CuMatrix indices2, CuMatrix indices3, CuMatrix x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 3) throw new InvalidOperationException("This operation is only allowed for 3-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");
            if (x.elemTypeId != this.elemTypeId && x.elemTypeId != MatrixElemTypeId.QValue && this.elemTypeId != MatrixElemTypeId.QValue)
                throw new InvalidOperationException("Type mismatch for slice assignment operation!");
            // A 3-D x must match all three index lengths. A 2-D x may match any two of them with
            // the remaining index of length 1, and a vector may match any one with the other two
            // of length 1; index lengths [4, 1, 6] accept a 4×6 x.
            if (indices1.numel != x.dim1 || indices2.numel != x.dim2 || indices3.numel != x.dim3)
            {
                if (x.numdims == 3 ||
                    x.numdims == 2 && (indices1.numel != x.dim1 || indices2.numel != x.dim2 || indices3.numel != 1) &&
                                      (indices2.numel != x.dim1 || indices3.numel != x.dim2 || indices1.numel != 1) &&
                                      (indices1.numel != x.dim1 || indices3.numel != x.dim2 || indices2.numel != 1) ||
                    x.numdims == 1 && (indices1.numel != x.numel || indices2.numel != 1 || indices3.numel != 1) &&
                                      (indices2.numel != x.numel || indices1.numel != 1 || indices3.numel != 1) &&
                                      (indices3.numel != x.numel || indices2.numel != 1 || indices1.numel != 1))
                    throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");
            }

            var sizeX = indices1.numel.LongToInt();
            var sizeY = indices2.numel.LongToInt();
            var sizeZ = indices3.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, sizeX, sizeY, sizeZ) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem && indices3.IsSequenceInCPUMem)
                    {
                        PutSliceBySequence(x, indices1, indices2, indices3);
                        UpdateMinMax(x.minValue, x.maxValue);
                        return;
                    }
 
                    var cuKernel = String.Format("cube_slice_put_{2}{0}_{1}", ElemTypeString, indices1.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x), CuPin.Get(indices1), CuPin.Get(indices2), CuPin.Get(indices3)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(14);
                        cmd.SetParameter(0, ParamTypes.IntPtr, x.deviceptr);
                        cmd.SetParameter(1, ParamTypes.Int, x.dim1);
                        cmd.SetParameter(2, ParamTypes.Int, x.dim2);
                        cmd.SetParameter(3, ParamTypes.Int, x.dim3);
                        cmd.SetParameter(4, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(5, ParamTypes.Int, dim1);
                        cmd.SetParameter(6, ParamTypes.Int, dim2);
                        cmd.SetParameter(7, ParamTypes.Int, dim3);
                        cmd.SetParameter(8, ParamTypes.IntPtr, indices1.deviceptr);
                        cmd.SetParameter(9, ParamTypes.IntPtr, indices2.deviceptr);
                        cmd.SetParameter(10, ParamTypes.IntPtr, indices3.deviceptr);
                        cmd.SetParameter(11, ParamTypes.Int, sizeX);
                        cmd.SetParameter(12, ParamTypes.Int, sizeY);
                        cmd.SetParameter(13, ParamTypes.Int, sizeZ);

                        CheckDimensionsAndLaunch(cmd, sizeX, sizeY, sizeZ);
                    }

                    goto exit;
                }
            }

            PutSliceUnchecked(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), indices3.CompleteFakeSeq(), x, boundExt);

exit:
            UpdateMinMax(x.minValue, x.maxValue);
        }

        /// <summary>
        /// 1-D constant fill; the bounds widen to include x.
        /// </summary>
        public void PutSliceConstant(CuMatrix indices, double x, BoundaryExtensionModes boundExt)
        {
            if (numdims != 1) throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1) throw new InvalidOperationException("Index argument should be a 1-D vector!");

            var numel = indices.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, numel) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (indices.IsSequenceInCPUMem)
                    {
                        PutSliceConstBySequence(x, indices);
                        UpdateMinMax(x, x);
                        return;
                    }

                    var cuKernel = String.Format("vector_slice_put_const_{2}{0}_{1}", ElemTypeString, indices.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(indices)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(5);
                        cmd.SetParameter(0, ParamTypes.Scalar, x);
                        cmd.SetParameter(1, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(2, ParamTypes.Int, this.numel.LongToInt());
                        cmd.SetParameter(3, ParamTypes.IntPtr, indices.deviceptr);
                        cmd.SetParameter(4, ParamTypes.Int, numel);

                        CheckDimensionsAndLaunch(cmd, 1, numel, 1);
                    }
                    goto exit;
                }
            }

            PutSliceConstantUnchecked(indices.CompleteFakeSeq(), x, boundExt);

exit:
            UpdateMinMax(x, x);
        }

        /// <summary>
        /// 2-D constant fill of the sizeX × sizeY selected positions.
        /// </summary>
        public void PutSliceConstant(CuMatrix indices1, CuMatrix indices2, double x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 2) throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices1.elemTypeId != indices2.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            var sizeX = indices1.numel.LongToInt();
            var sizeY = indices2.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, sizeX, sizeY) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem)
                    {
                        PutSliceConstBySequence(x, indices1, indices2);
                        UpdateMinMax(x, x);
                        return;
                    }

                    var cuKernel = String.Format("matrix_slice_put_const_{2}{0}_{1}", ElemTypeString, indices1.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(indices1), CuPin.Get(indices2)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(8);
                        cmd.SetParameter(0, ParamTypes.Scalar, x);
                        cmd.SetParameter(1, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(2, ParamTypes.Int, dim1);
                        cmd.SetParameter(3, ParamTypes.Int, dim2);
                        cmd.SetParameter(4, ParamTypes.IntPtr, indices1.deviceptr);
                        cmd.SetParameter(5, ParamTypes.IntPtr, indices2.deviceptr);
                        cmd.SetParameter(6, ParamTypes.Int, sizeX);
                        cmd.SetParameter(7, ParamTypes.Int, sizeY);

                        CheckDimensionsAndLaunch(cmd, sizeX, sizeY, 1);
                    }

                    goto exit;
                }
            }

            PutSliceConstantUnchecked(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), x, boundExt);

exit:
            UpdateMinMax(x, x);
        }

        /// <summary>
        /// 3-D constant fill of the sizeX × sizeY × sizeZ selected positions.
        /// </summary>
        public void PutSliceConstant(CuMatrix indices1, CuMatrix indices2, CuMatrix indices3, double x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 3) throw new InvalidOperationException("This operation is only allowed for 3-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            var sizeX = indices1.numel.LongToInt();
            var sizeY = indices2.numel.LongToInt();
            var sizeZ = indices3.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, sizeX, sizeY, sizeZ) || PreferGPUOperation())
            {
                if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double)
                {
                    if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem && indices3.IsSequenceInCPUMem)
                    {
                        PutSliceConstBySequence(x, indices1, indices2, indices3);
                        UpdateMinMax(x, x);
                        return;
                    }

                    var cuKernel = String.Format("cube_slice_put_const_{2}{0}_{1}", ElemTypeString, indices1.ElemTypeString, boundExt == BoundaryExtensionModes.Zero ? "zeroext_" : String.Empty);
                    using (var cmd = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(indices1), CuPin.Get(indices2), CuPin.Get(indices3)))
                    {
                        cmd.functionInfo = CuMgr.GetCoreLibFunction(cuKernel);
                        cmd.SetNumParameters(11);
                        cmd.SetParameter(0, ParamTypes.Scalar, x);
                        cmd.SetParameter(1, ParamTypes.IntPtr, deviceptr);
                        cmd.SetParameter(2, ParamTypes.Int, dim1);
                        cmd.SetParameter(3, ParamTypes.Int, dim2);
                        cmd.SetParameter(4, ParamTypes.Int, dim3);
                        cmd.SetParameter(5, ParamTypes.IntPtr, indices1.deviceptr);
                        cmd.SetParameter(6, ParamTypes.IntPtr, indices2.deviceptr);
                        cmd.SetParameter(7, ParamTypes.IntPtr, indices3.deviceptr);
                        cmd.SetParameter(8, ParamTypes.Int, sizeX);
                        cmd.SetParameter(9, ParamTypes.Int, sizeY);
                        cmd.SetParameter(10, ParamTypes.Int, sizeZ);

                        CheckDimensionsAndLaunch(cmd, sizeX, sizeY, sizeZ);
                    }

                    goto exit;
                }
            }

            PutSliceConstantUnchecked(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), indices3.CompleteFakeSeq(), x, boundExt);

exit:
            UpdateMinMax(x, x);
        }

        #endregion

    }
}
