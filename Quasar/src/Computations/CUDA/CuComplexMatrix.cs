/*
 * Keeps a complex matrix of single or double precision in up to three places: a managed host
 * array, an unmanaged or pinned host buffer, and a device allocation. The flags field records
 * which copies exist and which are dirty. Read and write entry points (raw, the indexers,
 * BeginRead, BeginWrite) go through TestAccess, which calls the IPinnableObject transfer methods
 * before the host array is used. GPU operations pin their operands into a command created by CuMgr
 * and launch a named core-library kernel. Each operation decides per call between that kernel and
 * the ComplexMatrix base implementation on the host, mostly through AllocInDeviceMem and
 * PreferGPUOperation, and wraps host results in a new instance of this class. Dispose frees the
 * device buffer and sets flags to None, which is also how IsDisposed and ToString recognise a
 * disposed matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;

using Quasar.Computations.Math;
using Quasar.Computations.CPU;
using static Quasar.Computations.Math.GenericOperations;

namespace Quasar.Computations.CUDA
{
    /// <summary>
    /// A complex valued matrix stored in the device memory.
    /// The class interfaces expensive computing kernel engines that are able to execute on the GPU.
    /// The computed values are stored in the device memory as well.
    /// Allows to instantiate matrices of single ( Complex Float elements ) as well as double ( Complex elements ) precision.
    /// </summary>
    public sealed class CuComplexMatrix : ComplexMatrix, IPinnableObject
    {
        #region Device ptr
        /// <summary>
        /// The device pointer to the allocated data
        /// </summary>
        CUdeviceptr devicePtr;
        #endregion

        #region Memory flags
        /// <summary>
        /// This field reflects the all important memory state of the array.
        /// </summary>
        CuMemFlags flags;
        #endregion

        #region Object identifier assigned by the CuEngine.
        /// <summary>
        /// Object identifier attached to the matrix at construction and by which the
        /// engine tracks it and can optimize the data placement.
        /// </summary>
        readonly int oid;
        #endregion

        /// <summary>
        /// Counts live instances per thread, because the field is thread-static. The array-taking
        /// constructor increments it and Dispose decrements it once, guarded by the flags check
        /// there.
        /// </summary>
        [ThreadStatic]
        internal static int total_count;

        #region Minimum workload for a CUDA grid
        /// <summary>
        /// Minimum amount of data the GPU should process
        /// </summary>
        private const int MIN_WORKDIM = 1 << 16;
        #endregion

        #region Constructors
        /// <param name="allocFlags">Refine the memory allocation. This allows to place the data in the pinned host memory
        /// to reduce traffic on the PCI bus</param>
        /// <param name="elemType">The storage element type</param>
        /// <param name="dims">The dimensions</param>
        public CuComplexMatrix(AllocationFlags allocFlags, Type elemType, params int[] dims)
            : this(allocFlags, elemType, (Array)null, dims)
        {
            // The chained constructor received no host array, so this matrix lives only on the
            // device. The buffer holds ElemSize*numel bytes; for example, a 100x100 double-complex
            // matrix gets 16*10000 = 160000 bytes. Flags are then overwritten with InDeviceMemory
            // alone, which also drops any PinnedHostMem or UnifiedMem bit the chained constructor
            // derived from allocFlags.
            this.devicePtr = CuMgr.Engine.Allocate(typeof(byte), CalculateAllocationSizeBytes(), this, CuMemFlags.None);
            this.flags = CuMemFlags.InDeviceMemory;
        }

        /// <param name="allocFlags">Refine the memory allocation</param>
        /// <param name="elemType">The storage element type</param>
        /// <param name="m">The storage array</param>
        /// <param name="dims">The dimensions</param>
        public CuComplexMatrix(AllocationFlags allocFlags, Type elemType, Array m, params int[] dims)
            : base(elemType, m, dims)
        {
            // Every instance starts out marked as resident in system memory, even when m is null.
            // Constructors that chain here with null either replace these flags or fill elem
            // themselves afterwards.
            flags = CuMemFlags.InSystemMemory;
            // The oid comes from the engine and is handed out again through
            // IPinnableObject.GetOid.
            oid = CuMgr.Engine.CreateOid();
            total_count++;

            // PinnedHostMem takes precedence: when both allocation bits are passed, only the
            // pinned kind is recorded, because the unified check sits in the else branch.
            if ((allocFlags & AllocationFlags.PinnedHostMem) > 0)
                flags |= CuMemFlags.PinnedHostMem;
            else if ((allocFlags & AllocationFlags.UnifiedMem) > 0)
                flags |= CuMemFlags.UnifiedMem;

            // With ForceGPUTarget and supplied data, the data is uploaded at once through
            // TestAccess and then the host copy is dropped, so the instance ends up device-only.
            // Without data there is nothing to upload, so the flag has no effect here.
            if (elem != null && (allocFlags & AllocationFlags.ForceGPUTarget) > 0)
            {
                TestAccess(CuMemFlags.InDeviceMemory);
                DisposeCpuResources();
            }
        }

        /// <param name="allocFlags">Refine the memory allocation</param>
        /// <param name="elemType">The storage element type</param>
        /// <param name="devicePtr">The device pointer to an existing memory area</param>
        /// <param name="dims">The matrix dimensions</param>
        internal CuComplexMatrix(AllocationFlags allocFlags, Type elemType, CUdeviceptr devicePtr, params int[] dims)
            : base(elemType, null, dims)
        {
            // Wraps a device buffer that already exists, so nothing is allocated or uploaded and
            // the matrix starts device-only. Unlike the array-based constructor, this one neither
            // touches total_count nor keeps the base reference count; it sets ref_count to 0.
            this.devicePtr = devicePtr;
            this.oid = CuMgr.Engine.CreateOid();
            this.flags = CuMemFlags.InDeviceMemory;
            this.ref_count = 0;
        }

        /// <param name="allocFlags">Refine the memory allocation</param>
        /// <param name="elemType">The storage element type</param>
        /// <param name="dims">The matrix dimensions</param>
        /// <param name="f">Initialization function</param>
        public CuComplexMatrix(AllocationFlags allocFlags, Type elemType, int[] dims, InitFunction<Complex> f)
            : this(allocFlags, elemType, (Array)null, dims)
        {
            // The chained constructor left elem null, so a host array of numel elements is
            // allocated here and filled on the host. The flags stay at InSystemMemory, and the
            // first device use uploads the data through TestAccess.
            elem = CpuMgr.Allocate(elemType, numel, ElemSize);
            // The index array is advanced by NextIndex once per element, so f sees the indices in
            // the same order as the flat storage position i.
            var ind = CreateIndex();

            // Single precision: each Complex returned by f is cast down to FltComplex before it is
            // stored.
            if (is_singleprec_cplx_mtx)
            {
                FltComplex[] elem_cast = (FltComplex[])elem;
                for (int i = 0; i < numel; i++)
                {
                    elem_cast[i] = (FltComplex)f(ind);
                    NextIndex(ind);
                }
                return;
            }

            // Double precision stores f's result unchanged.
            if (is_doubleprec_cplx_mtx)
            {
                Complex[] elem_cast = (Complex[])elem;
                for (int i = 0; i < numel; i++)
                {
                    elem_cast[i] = f(ind);
                    NextIndex(ind);
                }
                return;
            }

            // Any other element type fails here, after the host array has already been allocated.
            throw new NotImplementedException();
        }

        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public CuComplexMatrix(AllocationFlags allocFlags, Array elem, params int[] dims)
            : this(allocFlags, elem.GetType().GetElementType(), elem, dims)
        {
        }

        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public CuComplexMatrix(Type elemType, params int[] dims)
            : this(AllocationFlags.None, elemType, dims)
        {
        }

        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public CuComplexMatrix(Type elemType, Array m, params int[] dims)
            : this(AllocationFlags.None, elemType, m, dims)
        {
        }

        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        internal CuComplexMatrix(Type elemType, CUdeviceptr devicePtr, params int[] dims)
            : this(AllocationFlags.None, elemType, devicePtr, dims)
        {
        }

        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public CuComplexMatrix(Type elemType, int[] dims, InitFunction<Complex> f)
            : this(AllocationFlags.None, elemType, dims, f)
        {
        }

        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public CuComplexMatrix(Array elem, params int[] dims)
            : this(AllocationFlags.None, elem, dims)
        {
        }
        #endregion

        #region Access
        /// <summary>
        /// Use <see cref="BeginRead"/>
        /// </summary>
        [DebuggerHidden]
        public override System.Array raw
        {
            // Every read of the raw array first calls BeginRead, so a stale host copy is refreshed
            // from the device before the array reference is handed out.
            get
            {
                BeginRead();
                return elem;
            }
        }

        /// <summary>
        /// Starts a 'safe' read transaction on <see cref="raw"/> or <see cref="QUnsafeArray"/>
        /// </summary>
        public override void BeginRead()
        {
            // The base transaction starts first; TestAccess then copies device data back when
            // there is no host copy or the device copy is marked dirty.
            base.BeginRead();
            TestAccess(CuMemFlags.InSystemMemory);
        }

        /// <param name="beginWriteMode">Specifies whether the beginWrite operation preserves or
        /// discards the data in the original storage buffer.</param>
        /// <summary>
        /// Start a 'save' write transaction on <see cref="raw"/> or <see cref="QUnsafeArray"/>
        /// </summary>
        public override void BeginWrite(BeginWriteModes beginWriteMode = BeginWriteModes.Default)
        {
            // Only Default mode makes sure the host holds current data before writing. Other modes
            // skip that copy, so any device-only contents are not brought back.
            base.BeginWrite(beginWriteMode);

            if (beginWriteMode == BeginWriteModes.Default)
                TestAccess(CuMemFlags.InSystemMemory);

            // Marks the host copy as newer than the device copy, so the next device access
            // re-uploads it through TestAccess.
            SetDirty(CuMemFlags.DirtyInSysMem);
        }

        /// <summary>
        /// Switches the memory control to texture memory.
        /// </summary>
        public void SetDirtyInTextureMemory()
        {
            // Texture memory is not available for this type; calling this always throws.
            throw new NotSupportedException();
        }
        #endregion

        #region IPinnableObject
        /// <summary>
        /// See <see cref="IPinnableObject"/>
        /// </summary>
        unsafe void IPinnableObject.TransferToDeviceMemory(CuStream stream, bool nocopy)
        {
            // Device memory is allocated lazily, on the first transfer towards the device.
            if (devicePtr == 0)
                ((IPinnableObject)this).AcquireDeviceResources();

            // Shortcut for unified memory: when the matrix is in device memory, has unified
            // memory, is dirty in unmanaged memory and is not dirty in texture memory, the host
            // and device share one buffer. Clearing the dirty bits is then enough, and no copy is
            // issued.
            if ((flags & (CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInUnmanagedMem | CuMemFlags.DirtyInTextureMem | CuMemFlags.UnifiedMem)) == (CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInUnmanagedMem | CuMemFlags.UnifiedMem))
            {
                flags &= ~(CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInUnmanagedMem);
                return;
            }

            // The engine is fetched once because both copy branches below issue their copies
            // through it.
            CuEngine eng = CuMgr.Engine;
            // Calls the base BeginRead rather than this class's override; the override would call
            // TestAccess and could re-enter this transfer.
            base.BeginRead();

            // With nocopy the device buffer is only marked current without moving any data, which
            // is meant for callers that will overwrite it anyway.
            if (!nocopy)
            {
                // Unified memory is brought up to date by pushing the managed array into the
                // shared unmanaged buffer, instead of an explicit host-to-device copy.
                if ((flags & CuMemFlags.UnifiedMem) > 0)
                    TransferToUnmanagedMemory(nocopy);
                else if (is_singleprec_cplx_mtx)
                {
                    // The managed array is pinned so that the garbage collector cannot move it
                    // while the copy on the stream is still reading from it.
                    GCHandle handle = GCHandle.Alloc((FltComplex[])elem, GCHandleType.Pinned);

                    // Byte count is numel times the struct size; for example, 1000 FltComplex
                    // elements give 8000 bytes. The callback frees the pin handle once the copy
                    // has finished, so the handle must not be freed here.
                    eng.CopyHostToDevice(devicePtr, handle.AddrOfPinnedObject(), (SizeT)(numel * sizeof(FltComplex)), stream,
                        delegate(object a, EventArgs b)
                        {
                            handle.Free();
                        },
                        this, false);
                }
                else if (is_doubleprec_cplx_mtx)
                {
                    GCHandle handle = GCHandle.Alloc((Complex[])elem, GCHandleType.Pinned);

                    eng.CopyHostToDevice(devicePtr, handle.AddrOfPinnedObject(), (SizeT)(numel * sizeof(Complex)), stream,
                        delegate(object a, EventArgs b)
                        {
                            handle.Free();
                        },
                        this, false);
                }
                else
                    throw new NotSupportedException();
            }

            // After the upload neither copy counts as dirty, and the device is recorded as holding
            // valid data; InSystemMemory is left set because the host array stays valid too.
            flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
            flags |= CuMemFlags.InDeviceMemory;
        }

        /// <summary>
        /// See <see cref="IPinnableObject"/>
        /// </summary>
        void IPinnableObject.TransferToSystemMemory(CuStream stream)
        {
            // A device-only matrix may have no host array yet, so one is allocated before any copy
            // lands in it.
            if (elem == null)
                elem = CpuMgr.Allocate(elemType, numel, ElemSize);

            // Pinned or unified buffers are already host-visible, so a synchronisation through
            // TransferToManagedMemory is enough; otherwise an explicit device-to-host copy fills
            // elem.
            if ((flags & (CuMemFlags.PinnedHostMem | CuMemFlags.UnifiedMem)) > 0)
                TransferToManagedMemory(stream);
            else
                CuMgr.Engine.CopyDeviceToHost(devicePtr, elem);

            // Both copies now agree, so both dirty bits are cleared and the host copy is marked
            // present.
            flags &= ~(CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem);
            flags |= CuMemFlags.InSystemMemory;
        }

        /// <summary>
        /// Array-memory transfers are not supported for this type and always throw.
        /// </summary>
        void IPinnableObject.TransferToArrayMemory(CuStream stream, bool nocopy)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// See <see cref="IPinnableObject"/>
        /// </summary>
        void IPinnableObject.OnPinnedStateChanged(CuCommand cmd, Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            // Maps the boolean onto the single PinnedInDevMem bit, or 0 when unpinning.
            var pin = pinned ? CuMemFlags.PinnedInDevMem : 0;

            // No change in state means there is nothing to do, which keeps repeated pin or unpin
            // calls cheap.
            if ((flags & CuMemFlags.PinnedInDevMem) == pin)
                return;

            flags &= ~CuMemFlags.PinnedInDevMem;
            flags |= pin;

            // A newly pinned matrix needs a device buffer, so one is allocated here if none exists
            // yet; unpinning leaves the buffer in place.
            if ((flags & CuMemFlags.PinnedInDevMem) > 0)
            {
                if (devicePtr == 0)
                    ((IPinnableObject)this).AcquireDeviceResources();
            }
        }

        /// <summary>
        /// Test the data consistency in of the underlying triple memory buffers
        /// </summary>
        internal void TestAccess(CuMemFlags access)
        {
            // Device memory access..
            if ((access & CuMemFlags.InDeviceMemory) != 0)
            {
                // Reports use of the device buffer to the engine before any transfer decision is
                // made.
                CuMgr.Engine.Touch(devicePtr);

                // An upload happens when there is no device copy or the host copy is dirty. For
                // example, after an indexer write has set DirtyInSysMem, the next kernel that uses
                // this matrix re-uploads it.
                if ((flags & CuMemFlags.InDeviceMemory) == 0 || (flags & CuMemFlags.DirtyInSysMem) != 0)
                    ((IPinnableObject)this).TransferToDeviceMemory(null, false);
            }

            // System memory access ..
            if ((access & CuMemFlags.InSystemMemory) != 0)
            {
                // A download happens when there is no host copy or the device copy is dirty. For
                // example, a matrix created on the device and written by a kernel is copied back
                // on its first indexer read.
                if ((flags & CuMemFlags.InSystemMemory) == 0 || (flags & CuMemFlags.DirtyInDevMem) != 0)
                    ((IPinnableObject)this).TransferToSystemMemory(null);
            }
        }

        /// <summary>
        /// Sets the operation mode to write the situtation in which the principal data is stored on the GPU
        /// </summary>
        internal void SetDirty(CuMemFlags dirty)
        {
            // Marking device data dirty is ignored while no device copy exists, so the flag can
            // never claim device data that was never there.
            if (dirty == CuMemFlags.DirtyInDevMem && (flags & CuMemFlags.InDeviceMemory) == 0)
                return;

            // In pinned host memory the device and unmanaged views are the same buffer, so
            // dirtying either one marks both dirty.
            if ((flags & CuMemFlags.PinnedHostMem) > 0 && (dirty & (CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInUnmanagedMem)) > 0)
                dirty |= CuMemFlags.DirtyInDevMem | CuMemFlags.DirtyInUnmanagedMem;

            flags |= dirty;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Exposes the raw device pointer without any transfer; it is 0 until device memory has
        /// been allocated.
        /// </summary>
        public CUdeviceptr deviceptr
        {
            get { return devicePtr; }
        }
        #endregion

        #region Indexer
        /// <summary>
        /// Used for [] access
        /// </summary>
        public override Complex this[int n]
        {
            // Single-index access on the flat storage. Each get runs BeginRead, and each set runs
            // BeginWrite, which also marks the host copy dirty.
            get
            {
                BeginRead();
                return base[n];
            }
            set
            {
                // A loop of element writes pays for the possible download only once: after the
                // first BeginWrite, DirtyInSysMem is set and the device copy is not dirty, so
                // TestAccess finds nothing to move.
                BeginWrite();
                base[n] = value;
            }
        }

        /// <summary>
        /// Used for [] access
        /// </summary>
        public override Complex this[int m, int n]
        {
            // Two-index access goes through the same read and write transactions as the flat
            // indexer.
            get
            {
                BeginRead();
                return base[m, n];
            }
            set
            {
                BeginWrite();
                base[m, n] = value;
            }
        }

        /// <summary>
        /// Used for [] access
        /// </summary>
        public override Complex this[int m, int n, int p]
        {
            // Three-index access, also used by Transpose's host path with a third index of 0.
            get
            {
                BeginRead();
                return base[m, n, p];
            }
            set
            {
                BeginWrite();
                base[m, n, p] = value;
            }
        }
        #endregion

        #region Operations: '-','+','-','*','/','pow' (this[] (Complex) , this[] (Real) )
        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public static CuComplexMatrix operator -(CuComplexMatrix x)
        {
            // Negation is computed as the reversed scalar subtraction 0 - x, so the same kernel
            // and CPU operation serve both negation and the double minus matrix operator below.
            return CuBinaryOperation(x, 0d, "crsubtractscalarrev", typeof(ComplexRevSubtract<,>));
        }


        /// <summary>
        /// See <see cref="CuMatrix"/>
        /// </summary>
        public static CuComplexMatrix operator +(CuComplexMatrix a, CuComplexMatrix b)
        {
            // Element-wise operators between two complex matrices; the kernel name picks the
            // device operation, and the generic type is the host fallback. Both operands must have
            // compatible dimensions.
            return CuBinaryOperation(a, b, "cpointwiseadd", typeof(ComplexAdd<,>));
        }
        public static CuComplexMatrix operator -(CuComplexMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(a, b, "cpointwisesubtract", typeof(ComplexSubtract<,>));
        }
        public static CuComplexMatrix operator *(CuComplexMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(a, b, "cpointwisemultiply", typeof(ComplexMul<,>));
        }
        public static CuComplexMatrix operator /(CuComplexMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(a, b, "cpointwisedivide", typeof(ComplexDivide<,>));
        }
        public static CuComplexMatrix operator ^(CuComplexMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(a, b, "cpointwisepow", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// Complex-with-real overloads use the "cr" kernels. The GPU path is taken only when the
        /// real matrix's element type matches this matrix's precision.
        /// </summary>
        public static CuComplexMatrix operator +(CuComplexMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "crpointwiseadd", typeof(ComplexAdd<,>));
        }
        public static CuComplexMatrix operator -(CuComplexMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "crpointwisesubtract", typeof(ComplexSubtract<,>));
        }
        public static CuComplexMatrix operator *(CuComplexMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "crpointwisemultiply", typeof(ComplexMul<,>));
        }
        public static CuComplexMatrix operator /(CuComplexMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "crpointwisedivide", typeof(ComplexDivide<,>));
        }
        public static CuComplexMatrix operator ^(CuComplexMatrix a, CuMatrix b)
        {
            return CuBinaryOperation(a, b, "crpointwisepow", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// With the real matrix on the left, the operands are swapped so that the complex matrix
        /// always comes first. Non-commutative operations therefore switch to the reversed kernels
        /// and operations, for example real minus complex runs crpointwiserevsubtract.
        /// </summary>
        public static CuComplexMatrix operator +(CuMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "crpointwiseadd", typeof(ComplexAdd<,>));
        }
        public static CuComplexMatrix operator -(CuMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "crpointwiserevsubtract", typeof(ComplexRevSubtract<,>));
        }
        public static CuComplexMatrix operator *(CuMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "crpointwisemultiply", typeof(ComplexMul<,>));
        }
        public static CuComplexMatrix operator /(CuMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "crpointwiserevdivide", typeof(ComplexRevDivide<,>));
        }
        public static CuComplexMatrix operator ^(CuMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "crpointwiserevpow", typeof(ComplexRevPow<,>));
        }

        /// <summary>
        /// Complex scalar on the right: the scalar travels as a Complex kernel parameter.
        /// </summary>
        public static CuComplexMatrix operator +(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "caddscalar", typeof(ComplexAdd<,>));
        }
        public static CuComplexMatrix operator -(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "csubtractscalar", typeof(ComplexSubtract<,>));
        }
        public static CuComplexMatrix operator *(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "cmultiplyscalar", typeof(ComplexMul<,>));
        }
        public static CuComplexMatrix operator /(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "cdividescalar", typeof(ComplexDivide<,>));
        }
        public static CuComplexMatrix operator ^(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "cpowscalar", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// Real scalar on the right: the double is passed as a Scalar parameter, and on the host
        /// path it is widened to a Complex with zero imaginary part.
        /// </summary>
        public static CuComplexMatrix operator +(CuComplexMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "craddscalar", typeof(ComplexAdd<,>));
        }
        public static CuComplexMatrix operator -(CuComplexMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "crsubtractscalar", typeof(ComplexSubtract<,>));
        }
        public static CuComplexMatrix operator *(CuComplexMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "crmultiplyscalar", typeof(ComplexMul<,>));
        }
        public static CuComplexMatrix operator /(CuComplexMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "crdividescalar", typeof(ComplexDivide<,>));
        }
        public static CuComplexMatrix operator ^(CuComplexMatrix a, double b)
        {
            return CuBinaryOperation(a, b, "crpowscalar", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// Scalar on the left: the matrix is still passed first and the "rev" kernels compute
        /// scalar op element. For example, 2 / a runs cdividescalarrev with a first.
        /// </summary>
        public static CuComplexMatrix operator -(Complex b, CuComplexMatrix a)
        {
            return CuBinaryOperation(a, b, "csubtractscalarrev", typeof(ComplexRevSubtract<,>));
        }
        public static CuComplexMatrix operator /(Complex b, CuComplexMatrix a)
        {
            return CuBinaryOperation(a, b, "cdividescalarrev", typeof(ComplexRevDivide<,>));
        }
        public static CuComplexMatrix operator ^(Complex b, CuComplexMatrix a)
        {
            return CuBinaryOperation(a, b, "cpowscalarrev", typeof(ComplexRevPow<,>));
        }

        public static CuComplexMatrix operator -(double b, CuComplexMatrix a)
        {
            return CuBinaryOperation(a, b, "crsubtractscalarrev", typeof(ComplexRevSubtract<,>));
        }
        public static CuComplexMatrix operator /(double b, CuComplexMatrix a)
        {
            return CuBinaryOperation(a, b, "crdividescalarrev", typeof(ComplexRevDivide<,>));
        }
        public static CuComplexMatrix operator ^(double b, CuComplexMatrix a)
        {
            return CuBinaryOperation(a, b, "crpowscalarrev", typeof(ComplexRevPow<,>));
        }

        /// <summary>
        /// Element-wise equality; the result is a complex matrix of the same shape rather than a
        /// boolean matrix.
        /// </summary>
        public static CuComplexMatrix Eq(CuComplexMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(a, b, "cequal", typeof(ComplexEqual<,>));
        }

        public static CuComplexMatrix Eq(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "cequalscalar", typeof(ComplexEqual<,>));
        }
        /// <summary>
        /// Equality is symmetric, so a scalar on the left simply swaps the arguments and reuses the
        /// scalar kernel.
        /// </summary>
        public static CuComplexMatrix Eq(Complex a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "cequalscalar", typeof(ComplexEqual<,>));
        }

        public static CuComplexMatrix Neq(CuComplexMatrix a, CuComplexMatrix b)
        {
            return CuBinaryOperation(a, b, "cnotequal", typeof(ComplexNotEqual<,>));
        }
        public static CuComplexMatrix Neq(CuComplexMatrix a, Complex b)
        {
            return CuBinaryOperation(a, b, "cnotequalscalar", typeof(ComplexNotEqual<,>));
        }
        /// <summary>
        /// Inequality with a scalar on the left swaps the arguments in the same way as Eq.
        /// </summary>
        public static CuComplexMatrix Neq(Complex a, CuComplexMatrix b)
        {
            return CuBinaryOperation(b, a, "cnotequalscalar", typeof(ComplexNotEqual<,>));
        }

        /// <summary>
        /// Inplace addition: this = this + b
        /// </summary>
        public CuComplexMatrix inplace_Add(CuComplexMatrix b)
        {
            // In-place forms write into this matrix's own buffer and return this same instance
            // after Addref, so the caller holds one more reference than before.
            return CuBinaryOperationInplace(this, b, "cpointwiseadd", typeof(ComplexAdd<,>));
        }
        
        /// <summary>
        /// Inplace subtraction: this = this - b
        /// </summary>
        public CuComplexMatrix inplace_Subtract(CuComplexMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "cpointwisesubtract", typeof(ComplexSubtract<,>));
        }
        
        /// <summary>
        /// Inplace pointwise multiplication: this = this .* b
        /// </summary>
        public CuComplexMatrix inplace_Multiply(CuComplexMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "cpointwisemultiply", typeof(ComplexMul<,>));
        }
        
        /// <summary>
        /// Inplace pointwise division: this = this ./ b
        /// </summary>
        public CuComplexMatrix inplace_Divide(CuComplexMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "cpointwisedivide", typeof(ComplexDivide<,>));
        }

        /// <summary>
        /// Inplace pointwise power: this = this .^ b
        /// </summary>
        public CuComplexMatrix inplace_Pow(CuComplexMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "cpointwisepow", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// The real-matrix in-place forms follow the same precision rule as the out-of-place
        /// overloads.
        /// </summary>
        public CuComplexMatrix inplace_Add(CuMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "crpointwiseadd", typeof(ComplexAdd<,>));
        }
        public CuComplexMatrix inplace_Subtract(CuMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "crpointwisesubtract", typeof(ComplexSubtract<,>));
        }
        public CuComplexMatrix inplace_Multiply(CuMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "crpointwisemultiply", typeof(ComplexMul<,>));
        }
        public CuComplexMatrix inplace_Divide(CuMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "crpointwisedivide", typeof(ComplexDivide<,>));
        }
        public CuComplexMatrix inplace_PointwisePow(CuMatrix b)
        {
            return CuBinaryOperationInplace(this, b, "crpointwisepow", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// In-place operations with a complex scalar reuse the out-of-place kernels by passing this
        /// buffer as both input and output.
        /// </summary>
        public CuComplexMatrix inplace_Add(Complex b)
        {
            return CuBinaryOperationInplace(this, b, "caddscalar", typeof(ComplexAdd<,>));
        }
        public CuComplexMatrix inplace_Subtract(Complex b)
        {
            return CuBinaryOperationInplace(this, b, "csubtractscalar", typeof(ComplexSubtract<,>));
        }
        public CuComplexMatrix inplace_Multiply(Complex b)
        {
            return CuBinaryOperationInplace(this, b, "cmultiplyscalar", typeof(ComplexMul<,>));
        }
        public CuComplexMatrix inplace_Divide(Complex b)
        {
            return CuBinaryOperationInplace(this, b, "cdividescalar", typeof(ComplexDivide<,>));
        }
        public CuComplexMatrix inplace_Pow(Complex b)
        {
            return CuBinaryOperationInplace(this, b, "cpowscalar", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// In-place operations with a real scalar; on the host path the double is widened to a
        /// Complex.
        /// </summary>
        public CuComplexMatrix inplace_Add(double b)
        {
            return CuBinaryOperationInplace(this, b, "craddscalar", typeof(ComplexAdd<,>));
        }
        public CuComplexMatrix inplace_Subtract(double b)
        {
            return CuBinaryOperationInplace(this, b, "crsubtractscalar", typeof(ComplexSubtract<,>));
        }
        public CuComplexMatrix inplace_Multiply(double b)
        {
            return CuBinaryOperationInplace(this, b, "crmultiplyscalar", typeof(ComplexMul<,>));
        }
        public CuComplexMatrix inplace_Divide(double b)
        {
            return CuBinaryOperationInplace(this, b, "crdividescalar", typeof(ComplexDivide<,>));
        }
        public CuComplexMatrix inplace_PointwisePow(double b)
        {
            return CuBinaryOperationInplace(this, b, "crpowscalar", typeof(ComplexPow<,>));
        }

        /// <summary>
        /// Scales the device buffer in place by the constant, with no host fallback. The matrix is
        /// pinned with true as the written operand, and the kernel gets the same pointer as source
        /// and destination.
        /// </summary>
        internal void MultiplyConstant(Complex constant)
        {
            // inner folds every dimension after the first into one; for example, dims {4,5,6} give
            // inner 30, and the kernel runs over a 4 by 30 grid.
            int inner = dims.Skip(1).Prod();

            using (var command = CuMgr.CreateCommand(CuPin.Get(this, true)))
            {
                command.functionInfo = CuMgr.GetCoreLibFunction("cmultiplyscalar");
                command.SetNumParameters(5);
                command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                command.SetParameter(1, ParamTypes.Complex, constant);
                command.SetParameter(2, ParamTypes.IntPtr, devicePtr);
                command.SetParameter(3, ParamTypes.Int, dim1);
                command.SetParameter(4, ParamTypes.Int, inner);
                CheckDimensionsAndLaunch(command, dim1, inner, 1);
            }
        }

        /// <summary>
        /// Chooses between a device kernel and the host ComplexMatrix.binary_op. The result is
        /// always a new matrix; neither operand is modified.
        /// </summary>
        internal static CuComplexMatrix CuBinaryOperation(CuComplexMatrix a, CuComplexMatrix b, string functionName, Type operation)
        {
            // Dimension checking happens before the device-or-host decision, so mismatched shapes
            // fail the same way on either path.
            ComplexMatrix.CheckCompatibleDimensions(a, b);

            // The device is used when no host operation is given, when the data is large enough
            // for AllocInDeviceMem, or when at least one operand has no host copy. The host is
            // used only when both host copies exist and the data is small; for example, two 10x10
            // matrices already on the host stay there.
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & b.flags & CuMemFlags.InSystemMemory) == 0)
            {
                // Every element-wise kernel in this class takes the same five parameters: source,
                // second source or scalar, destination, first dimension and the product of the
                // remaining dimensions.
                int inner = a.dims.Skip(1).Prod();
                var c = new CuComplexMatrix(a.elemType, a.dims);

                // The output is pinned with true and the inputs without it; the command is
                // disposed at the end of the using block, before c is returned.
                using (var command = CuMgr.CreateCommand(CuPin.Get(c, true), CuPin.Get(a), CuPin.Get(b)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                    command.SetParameter(2, ParamTypes.IntPtr, c.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                }
                return c;
            }

            // The host path makes sure both host copies are current before binary_op reads them.
            a.BeginRead();
            b.BeginRead();

            var e = ComplexMatrix.binary_op(a, b, operation);
            // The host result is wrapped in a new instance whose flags say system memory only, so
            // it is uploaded only when a later GPU operation needs it.
            return new CuComplexMatrix(e.raw, e.dims);
        }

        /// <summary>
        /// Complex-with-real variant of the binary operation. It uses the real matrix's device
        /// pointer, and its memory flags enter the residency test.
        /// </summary>
        internal static CuComplexMatrix CuBinaryOperation(CuComplexMatrix a, CuMatrix b, string functionName, Type operation)
        {
            // The arguments are checked in the order real then complex, matching how
            // CheckCompatibleDimensions is called for mixed operands throughout this class.
            ComplexMatrix.CheckCompatibleDimensions(b, a);

            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & b.MemFlags & CuMemFlags.InSystemMemory) == 0)
            {
                // The kernel is only launched when the real matrix has the same precision as this
                // one; for example, a single-precision complex matrix with a double matrix falls
                // through to the host path below, even when the device was preferred.
                if(b.elemTypeId == a.GetRealElemTypeId())
                {
                    int inner = a.dims.Skip(1).Prod();
                    var c = new CuComplexMatrix(a.elemType, a.dims);

                    using (var command = CuMgr.CreateCommand(CuPin.Get(c, true), CuPin.Get(a), CuPin.Get(b)))
                    {
                        command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        command.SetNumParameters(5);
                        command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        command.SetParameter(1, ParamTypes.IntPtr, b.deviceptr);
                        command.SetParameter(2, ParamTypes.IntPtr, c.devicePtr);
                        command.SetParameter(3, ParamTypes.Int, a.dim1);
                        command.SetParameter(4, ParamTypes.Int, inner);
                        CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                    }
                    return c;
                }
            }

            // Host fallback, also reached on a precision mismatch; both host copies are refreshed
            // before binary_op reads them.
            a.BeginRead();
            b.BeginRead();

            var e = ComplexMatrix.binary_op(a, b, operation);
            return new CuComplexMatrix(e.raw, e.dims);
        }

        /// <summary>
        /// Complex-scalar variant: only the matrix's own residency decides, and the scalar is
        /// passed by value to the kernel.
        /// </summary>
        internal static CuComplexMatrix CuBinaryOperation(CuComplexMatrix a, Complex b, string functionName, Type operation)
        {
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & CuMemFlags.InSystemMemory) == 0)
            {
                int inner = a.dims.Skip(1).Prod();
                var c = new CuComplexMatrix(a.elemType, a.dims);

                using (var command = CuMgr.CreateCommand(CuPin.Get(c, true), CuPin.Get(a)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.Complex, b);
                    command.SetParameter(2, ParamTypes.IntPtr, c.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                }
                return c;
            }

            // Host fallback: only the matrix needs a current host copy.
            a.BeginRead();
            var e = ComplexMatrix.binary_op(a, b, operation);
            return new CuComplexMatrix(e.raw, e.dims);
        }

        /// <summary>
        /// Real-scalar variant; the same kernels serve float and double matrices, with the double
        /// passed as a Scalar parameter.
        /// </summary>
        internal static CuComplexMatrix CuBinaryOperation(CuComplexMatrix a, double b, string functionName, Type operation)
        {
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & CuMemFlags.InSystemMemory) == 0)
            {
                int inner = a.dims.Skip(1).Prod();
                var c = new CuComplexMatrix(a.elemType, a.dims);

                using (var command = CuMgr.CreateCommand(CuPin.Get(c, true), CuPin.Get(a)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.Scalar, b);
                    command.SetParameter(2, ParamTypes.IntPtr, c.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                }
                return c;
            }

            a.BeginRead();
            // The double is widened to a Complex with zero imaginary part, so the host path can
            // reuse the complex overload of binary_op.
            var e = ComplexMatrix.binary_op(a, new Complex(b), operation);
            return new CuComplexMatrix(e.raw, e.dims);
        }

        /// <summary>
        /// In-place version of the two-matrix operation. The decision rule is the same as for the
        /// out-of-place form, but the result overwrites a.
        /// </summary>
        private static CuComplexMatrix CuBinaryOperationInplace(CuComplexMatrix a, CuComplexMatrix b, string functionName, Type operation)
        {
            ComplexMatrix.CheckCompatibleDimensions(a, b);

            // Same device-or-host rule as the out-of-place form: device when no host operation is
            // given, the data is large, or either operand has no host copy.
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & b.flags & CuMemFlags.InSystemMemory) == 0)
            {
                var inner = a.dims.Skip(1).Prod();
                // a is pinned with true because the kernel writes into it, and b only as an input.
                using (var command = CuMgr.CreateCommand(CuPin.Get(a, true), CuPin.Get(b)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                    // The destination parameter is a's own buffer, so source and destination
                    // alias; the kernels are element-wise, which lets each element be read before
                    // it is overwritten.
                    command.SetParameter(2, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                }
            }
            else
            {
                // binary_op_inplace writes into a's host array; for this to count as a host write
                // afterwards, the rest of the library must mark it dirty, since this method only
                // calls BeginRead.
                a.BeginRead();
                b.BeginRead();
                ComplexMatrix.binary_op_inplace(a, b, operation);
            }
            // The in-place forms return a itself, so an extra reference is added for the returned
            // handle.
            a.Addref();
            return a;
        }

        /// <summary>
        /// Mixed in-place version: the kernel runs only when b's real precision matches a;
        /// otherwise control falls through to the host path.
        /// </summary>
        private static CuComplexMatrix CuBinaryOperationInplace(CuComplexMatrix a, CuMatrix b, string functionName, Type operation)
        {
            ComplexMatrix.CheckCompatibleDimensions(b, a);

            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & b.MemFlags & CuMemFlags.InSystemMemory) == 0)
            {
                if (b.elemTypeId == a.GetRealElemTypeId())
                {
                    var inner = a.dims.Skip(1).Prod();

                    using (var command = CuMgr.CreateCommand(CuPin.Get(a, true), CuPin.Get(b)))
                    {
                        command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                        command.SetNumParameters(5);
                        command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                        command.SetParameter(1, ParamTypes.IntPtr, b.deviceptr);
                        command.SetParameter(2, ParamTypes.IntPtr, a.devicePtr);
                        command.SetParameter(3, ParamTypes.Int, a.dim1);
                        command.SetParameter(4, ParamTypes.Int, inner);
                        CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                    }
                    // The device path returns early with its own Addref, so the shared host path
                    // below cannot add a second reference.
                    a.Addref();
                    return a;
                }
            }
            // Reached both when the host is preferred and when the precisions differ.
            a.BeginRead();
            b.BeginRead();
            ComplexMatrix.binary_op_inplace(a, b, operation);

            a.Addref();
            return a;
        }

        /// <summary>
        /// In-place scalar operation. The kernel receives a's buffer as both source and
        /// destination, and the scalar as a Complex parameter.
        /// </summary>
        private static CuComplexMatrix CuBinaryOperationInplace(CuComplexMatrix a, Complex b, string functionName, Type operation)
        {
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & CuMemFlags.InSystemMemory) == 0)
            {
                var inner = a.dims.Skip(1).Prod();

                using (var command = CuMgr.CreateCommand(CuPin.Get(a, true)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.Complex, b);
                    command.SetParameter(2, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                }
            }
            else
            {
                a.BeginRead();
                ComplexMatrix.binary_op_inplace(a, b, operation);
            }

            a.Addref();
            return a;
        }

        /// <summary>
        /// In-place real-scalar operation; the host path widens the double to a Complex with zero
        /// imaginary part.
        /// </summary>
        private static CuComplexMatrix CuBinaryOperationInplace(CuComplexMatrix a, double b, string functionName, Type operation)
        {
            if (operation == null || AllocInDeviceMem(a.ElemSize, a.dims) || (a.flags & CuMemFlags.InSystemMemory) == 0)
            {
                var inner = a.dims.Skip(1).Prod();

                using (var command = CuMgr.CreateCommand(CuPin.Get(a, true)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.Scalar, b);
                    command.SetParameter(2, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, a.dim1, inner, 1);
                }
            }
            else
            {
                a.BeginRead();
                ComplexMatrix.binary_op_inplace(a, new Complex(b), operation);
            }

            a.Addref();
            return a;
        }

        /// <summary>
        /// Applies an element-wise function from a named module into a new complex matrix.
        /// complexOp is the host fallback, and with a null complexOp the device is always used.
        /// </summary>
        public CuComplexMatrix Map(string moduleName, string functionName, Type complexOp)
        {
            CuComplexMatrix c;

            CuEngine eng = CuMgr.Engine;

            // Unlike the binary operations, the residency test here is PreferGPUOperation, which
            // requires a device copy that is not older than the host copy.
            if (complexOp == null || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                using (var command = eng.CreateCommand(CuPin.Get(this)))
                {
                    int inner = dims.Skip(1).Prod();
                    c = new CuComplexMatrix(elemType, dims);
                    // The output is created after the command and then added to it with true, so
                    // it is pinned as the written operand.
                    command.Add(CuPin.Get(c, true));
                    command.functionInfo = eng.GetModuleFunction(moduleName, functionName);
                    // Module map kernels take four parameters: source, destination, first
                    // dimension and the product of the remaining dimensions.
                    command.SetNumParameters(4);
                    command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, c.devicePtr);
                    command.SetParameter(2, ParamTypes.Int, dim1);
                    command.SetParameter(3, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, dim1, inner, 1);
                }
            }
            else
            {
                // The base Map runs on the refreshed host array, and its result is wrapped with
                // this matrix's dimensions.
                BeginRead();
                var e = Map(complexOp);
                c = new CuComplexMatrix(e.raw, dims);
            }

            return c;
        }

        /// <summary>
        /// Same as Map, but the output is a real matrix of the matching precision; for example, a
        /// double complex input gives a double CuMatrix.
        /// </summary>
        public CuMatrix MapR(string moduleName, string functionName, Type complexOp)
        {
            CuMatrix c;

            CuEngine eng = CuMgr.Engine;

            if (complexOp == null || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                int inner = dims.Skip(1).Prod();
                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    // GetRealType throws NotSupportedException for element types other than
                    // FltComplex and Complex.
                    c = new CuMatrix(GetRealType(elemType), dims);
                    command.Add(CuPin.Get(c, true));
                    command.functionInfo = eng.GetModuleFunction(moduleName, functionName);
                    command.SetNumParameters(4);
                    command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(2, ParamTypes.Int, dim1);
                    command.SetParameter(3, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, dim1, inner, 1);
                }
            }
            else
            {
                // Host fallback: the real result keeps its own element type and is reshaped to
                // this matrix's dimensions.
                BeginRead();
                var e = MapR(complexOp);
                c = new CuMatrix(e.elemType, e.raw, dims);
            }

            return c;
        }

        #region Backwards compability
        /// <summary>
        /// <see cref="Quasar.Computations.CUDA.CuComplexMatrix.CuBinaryOperation"/>
        /// </summary>
        internal static CuComplexMatrix CuBinaryOperation(Complex a, CuComplexMatrix b, string functionName, Type complexOp)
        {
            // Scalar-first form with the scalar as the first kernel parameter. Unlike the other
            // overloads, it checks only the size and not where the data currently lives.
            if (complexOp == null || AllocInDeviceMem(b.ElemSize, b.dims))
            {
                using (var command = CuMgr.CreateCommand(CuPin.Get(b)))
                {
                    int inner = b.dims.Skip(1).Prod();
                    var c = new CuComplexMatrix(b.elemType, b.dims);
                    command.Add(CuPin.Get(c, true));
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.Complex, a);
                    command.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                    command.SetParameter(2, ParamTypes.IntPtr, c.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, c.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, c.dim1, inner, 1);
                    // Returning inside the using block still disposes the command before the
                    // caller receives c.
                    return c;
                }
            }

            b.BeginRead();
            var e = ComplexMatrix.binary_op(a, b, complexOp);
            // The host result is wrapped with b's dimensions, since the scalar contributes none.
            return new CuComplexMatrix(e.raw, b.dims);
        }
        #endregion

        /// <summary>
        /// Size-based overload: the element count is taken as a 64-bit product, so large dimension
        /// lists do not overflow an int before the test.
        /// </summary>
        private static bool AllocInDeviceMem(int elemSize, params int[] dims)
        {
            long numel = dims.Prod64();
            return AllocInDeviceMem(elemSize, numel);
        }

        /// <summary>
        /// Decides whether work of this size belongs on the device. Fewer than 1024 elements stay
        /// on the host.
        /// </summary>
        private static bool AllocInDeviceMem(int elemSize, long numel)
        {
            if (numel < 1024)
                return false;

            // Buffers of at least 8 << 20 = 8388608 bytes are checked against free device memory,
            // but only in MaximizeStability mode. For example, 1,000,000 double-complex elements
            // need 16,000,000 bytes and go to the device only if the memory manager can allocate
            // them.
            if (numel * elemSize >= (8 << 20) && 
                CuMgr.RuntimeSettings.GPUSchedulingMode == Runtime.GPUSchedulingMode.MaximizeStability)
                    return CuMgr.MemoryMgr.CanAllocate(numel * elemSize);

            // Anything from 1024 elements up that is not limited by the memory check goes to the
            // device; for example, 2048 double-complex elements (32768 bytes) always do.
            return true;
        }

        /// <summary>
        /// True only when a device copy exists and the host copy has not been written since. For
        /// example, flags of InDeviceMemory|InSystemMemory give true, and adding DirtyInSysMem
        /// gives false.
        /// </summary>
        private bool PreferGPUOperation()
        {
            return (flags & (CuMemFlags.InDeviceMemory | CuMemFlags.DirtyInSysMem)) == CuMemFlags.InDeviceMemory;
        }
        #endregion

        #region Constant matrix
        /// <summary>
        /// Returns a zero-filled matrix.
        /// </summary>
        public static CuComplexMatrix Zeros(AllocationFlags allocationFlags, Type elemType, params int[] dims)
        {
            // default(Complex) is zero in both parts, which lets ConstantMatrix take the
            // ZeroMemory shortcut.
            return ConstantMatrix(allocationFlags, elemType, default(Complex), dims);
        }

        /// <summary>
        /// Returns a one-filled matrix.
        /// </summary>
        public static CuComplexMatrix Ones(AllocationFlags allocationFlags, Type elemType, params int[] dims)
        {
            return ConstantMatrix(allocationFlags, elemType, new Complex( 1, 0 ), dims);
        }

        /// <summary>
        /// Builds a matrix filled with one value. The element type decides the precision, and the
        /// allocation flags can force either target.
        /// </summary>
        public static CuComplexMatrix ConstantMatrix(AllocationFlags allocationFlags, Type elemType, Complex val, params int[] dims)
        {
            CuComplexMatrix c;

            // Test if the matrix will fit into the available GPU memory,
            // otherwise it is being automatically allocated in the system memory.
            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || (allocationFlags & AllocationFlags.ForceCPUTarget) == 0 && AllocInDeviceMem(Marshal.SizeOf(elemType), dims))
            {
                // Created through the device-only constructor, so the buffer exists before the
                // kernel or memset writes it.
                c = new CuComplexMatrix(allocationFlags, elemType, dims);

                // Zero is special-cased as a byte-wise clear of numel*ElemSize bytes; for example,
                // 4096 FltComplex elements clear 32768 bytes.
                if (val.re == 0 && val.im == 0)
                {
                    using (var command = CuMgr.CreateCommand(CuPin.Get(c, true)))
                    {
                        // just initialize with zeros
                        command.ZeroMemory(c.devicePtr, (uint)(c.numel * c.ElemSize), command.Stream);
                    }
                }
                else
                {
                    // Any other value is written by the cconstantmtx kernel, with the value as the
                    // last of its four parameters.
                    int inner = dims.Skip(1).Prod();
                    using (var command = CuMgr.CreateCommand(CuPin.Get(c, true)))
                    {
                        command.functionInfo = CuMgr.GetCoreLibFunction("cconstantmtx");
                        command.SetNumParameters(4);
                        command.SetParameter(0, ParamTypes.IntPtr, c.devicePtr);
                        command.SetParameter(1, ParamTypes.Int, c.dim1);
                        command.SetParameter(2, ParamTypes.Int, inner);
                        command.SetParameter(3, ParamTypes.Complex, val);
                        CheckDimensionsAndLaunch(command, c.dim1, inner, 1);
                    }
                }
            }
            else
            {
                // Small matrices, or those forced to the host, are filled by the base class and
                // wrapped, so they exist only in system memory.
                var e = ComplexMatrix.ConstantMatrix(elemType, val, dims);
                c = new CuComplexMatrix(e.raw, dims);
            }

            return c;
        }
        #endregion

        #region Transpose
        /// <summary>
        /// Produces a new 2-D matrix of shape dim2 by dim1, optionally conjugated.
        /// Three-dimensional input is rejected before anything is allocated.
        /// </summary>
        public override ComplexMatrix Transpose(bool hermitian)
        {
            if (dim3 > 1)
                throw new InvalidOperationException("Matrix transposition not supported for 3-D data!");

            CuComplexMatrix t;
            int[] targetSize = new int[] { dim2, dim1 };

            // The host path is used whenever the host copy is current, regardless of size; this
            // avoids an upload only for the transpose.
            if ((flags & CuMemFlags.InSystemMemory) != 0 && (flags & CuMemFlags.DirtyInDevMem) == 0)
            {
                // The init function reads this[ind[1], ind[0], 0] for each target element, so
                // target (i,j) takes source (j,i). A one-element index array copies element ind[0]
                // directly.
                if (!hermitian)
                    t = new CuComplexMatrix(elemType, targetSize, (int[] ind) => ind.Length == 1 ? this[ind[0]] : this[ind[1], ind[0], 0]);
                else
                    t = new CuComplexMatrix(elemType, targetSize, (int[] ind) => ind.Length == 1 ? this[ind[0]] : this[ind[1], ind[0], 0].conjugate);
            }
            else
            {
                // Device path: the kernel takes the target dimensions, which are the swapped
                // source dimensions, and runs over a t.dim1 by t.dim2 grid.
                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    t = new CuComplexMatrix(elemType, targetSize);
                    command.Add(CuPin.Get(t, true));

                    string functionName = hermitian ? "chermtranspose" : "ctranspose";

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(4);
                    command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, t.devicePtr);
                    command.SetParameter(2, ParamTypes.Int, t.dim1);
                    command.SetParameter(3, ParamTypes.Int, t.dim2);
                    CheckDimensionsAndLaunch(command, t.dim1, t.dim2, 1);
                }
            }

            return t;
        }
        #endregion

        #region Matrix multiplication
        /// <summary>
        /// Matrix product of two 2-D complex matrices. The return type is QValue because a 1x1
        /// result is returned as a complex scalar rather than a matrix.
        /// </summary>
        public static QValue Multiply(CuComplexMatrix a, CuComplexMatrix b)
        {
            if (a.dim2 != b.dim1)
                throw new InvalidOperationException("Matrix multiplication: the number of cols in 'a' should match the number of rows in 'b'!");

            if (a.dim3 > 1 || b.dim3 > 1)
                throw new InvalidOperationException("Matrix multiplication not supported for three-dimensional data!");

            CuComplexMatrix c;
            var size = new int[] { a.dim1, b.dim2 };

            // The size test uses a.dim1 times the larger of b.dim2 and a.dim2, so either a wide
            // output or a long inner dimension can send the work to the device; the device is also
            // used when either operand lacks a host copy.
            if (AllocInDeviceMem( a.ElemSize, a.dim1, System.Math.Max( size[1], a.dim2 ) ) || (a.flags & b.flags & CuMemFlags.InSystemMemory) == 0)
            {
                using (var command = CuMgr.CreateCommand(CuPin.Get(a), CuPin.Get(b)))
                {
                    // The small-output kernel is chosen for long inner dimensions with at most 512
                    // outputs. For example, a 2x8192 times 8192x3 product has 6 outputs and uses
                    // cmultiply_small; a 100x8192 times 8192x100 product does not.
                    bool smallrows = a.dim2 >= 4096 && !(a.dim1 * b.dim2 > 512);
                    // succesively subadditive to the initial values in c!
                    c = smallrows ? ConstantMatrix(AllocationFlags.None, a.elemType, new Complex(0), size) : new CuComplexMatrix(a.elemType, size);
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction(smallrows ? "cmultiply_small" : "cmultiply");
                    command.SetNumParameters(6);
                    command.SetParameter(0, ParamTypes.IntPtr, a.devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, b.devicePtr);
                    command.SetParameter(2, ParamTypes.IntPtr, c.devicePtr);
                    command.SetParameter(3, ParamTypes.Int, a.dim1);
                    command.SetParameter(4, ParamTypes.Int, a.dim2);
                    command.SetParameter(5, ParamTypes.Int, b.dim2);

                    if (!smallrows)
                        CheckDimensionsAndLaunch(command, c.dim1, c.dim2, 1);
                    else
                    {
                        // The small kernel gets 1024 elements of shared memory and a third grid
                        // dimension equal to the inner size, so in the example the launch covers 2
                        // by 3 by 8192.
                        command.SharedMemorySize = 1024 * a.ElemSize;
                        CheckDimensionsAndLaunch(command, c.dim1, c.dim2, a.dim2);
                    }
                }
            }
            else
            {
                a.BeginRead();
                b.BeginRead();

                // The host product may already come back as a complex scalar, and it is then
                // returned as it is.
                var mult = ComplexMatrix.Multiply(a, b);

                if (mult.type == QValue.Types.QVT_COMPLEXSCALAR)
                    return mult;

                c = new CuComplexMatrix(((ComplexMatrix)mult).raw, ((ComplexMatrix)mult).dims);
            }

            // A 1x1 product from either path is read back to the host and returned as a single
            // Complex value.
            if (c.numel == 1)
            {
                c.BeginRead();
                return c[0];
            }

            return c;
        }
        #endregion

        #region Sum
        /// <summary>
        /// Grand total of all elements. Large matrices are reduced in two stages: a device pass to
        /// a few partial sums, then a second pass over those partials.
        /// </summary>
        public override Complex Sum()
        {
            Complex val = new Complex();

            if (AllocInDeviceMem(ElemSize, dims))
            {
                var eng = CuMgr.Engine;

                // threads is capped by the element count, so a small matrix launches one short
                // block.
                int threads = (int)System.Math.Min(numel, eng.MaxThreadsPerBlock);
                // blocks is the smaller of twice the streaming-processor count and the number of
                // blocks needed. For example, 1,000,000 elements with 1024 threads and 20
                // processors give min(40, 977) = 40.
                int blocks = System.Math.Min(2 * eng.NumStreamingProcessors, (numel + threads - 1) / threads).LongToInt();

                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    // The partial sums go into a temporary with one entry per block, in pinned
                    // host memory when the engine settings enable it, so reading it back can avoid
                    // an extra copy.
                    var tmp = new CuComplexMatrix(eng.settings.EnableCUDAPinnedHostMemory ? AllocationFlags.PinnedHostMem : AllocationFlags.None, elemType, blocks);
                    command.Add(CuPin.Get(tmp, true));

                    // stage 1: reduce to 'blocks' partial sums
                    command.functionInfo = CuMgr.GetCoreLibFunction("csum1");
                    command.SetNumParameters(3);
                    command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, tmp.devicePtr);
                    command.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                    // Each block needs one element of shared memory per thread for its in-block
                    // reduction.
                    command.SharedMemorySize = threads * ElemSize;
                    command.SetBlockShape(1, threads, 1);
                    command.LaunchGrid(1, blocks, 1);

                    // stage 2: compute the grand sum
                    tmp.BeginRead();
                    // The partial sums are added by calling Sum on the temporary; with fewer than
                    // 1024 partials, AllocInDeviceMem sends that call to the host path.
                    val = tmp.Sum();
                    // The temporary is released as soon as its total has been read.
                    tmp.Release();
                }
            }
            else
            {
                BeginRead();
                val = base.Sum();
            }

            return val;
        }
        #endregion

        #region Recursive dimension operations: SUM, PROD, CUMSUM, CUMPROD, ...
        /// <summary>
        /// Reduces along one dimension into a matrix whose size on that dimension becomes 1. Each
        /// output column along the reduced dimension gets a slice of a thread block.
        /// </summary>
        private CuComplexMatrix DimensionOperation(int dim, string cudaFuncName)
        {
            CuComplexMatrix c;

            // compute stuff
            var numTotalRows = dims[dim];
            // pre_dims and post_dims are the dimensions before and after the reduced one; for
            // example, dims {4,1000,3} with dim 1 give a pre product of 4, 1000 rows and a post
            // product of 3.
            var pre_dims = dims.Take(dim).ToArray();
            var post_dims = dims.Skip(dim + 1).ToArray();

            // The target shape keeps every dimension except the reduced one, which becomes 1;
            // {4,1000,3} reduced on dim 1 gives {4,1,3}.
            int[] targetSize = new int[numdims];
            for (int i = 0; i < numdims; i++)
                targetSize[i] = i == dim ? 1 : dims[i];

            var eng = CuMgr.Engine;

            // Computing the target number of threads
            int numThreadsPerRow = System.Math.Max( 1, (numTotalRows + eng.MaxThreadsPerBlock - 1) / eng.MaxThreadsPerBlock );
            // numThreadsPerRow is how many block-sized chunks a row needs; for example, 3000 rows
            // with 1024 threads per block give (3000+1023)/1024 = 3, and threadsFirstPass is
            // NextPow2 of 3000/3 = 1000.
            int threadsFirstPass = Math2.NextPow2( numTotalRows / numThreadsPerRow );

            // What about even bigger grid sizes?
            int gridThreads = eng.MaxThreadsPerBlock / threadsFirstPass;
            // threadblocks is the number of independent reductions divided by gridThreads, rounded
            // up; in the {4,1000,3} case that is 12 reductions.
            int threadblocks = (pre_dims.Prod() * post_dims.Prod() + gridThreads - 1) / gridThreads;
            // threadblocks_fold becomes the grid's first dimension when the block count has to be
            // split across two grid dimensions.
            int threadblocks_fold = 1;

            // If we are exceeding the maximum grid size then we fold the threadblocks in the grid
            while (threadblocks > eng.maxGridSize[1] && (threadblocks & 1) == 0)
            { threadblocks /= 2; threadblocks_fold *= 2; }

            // Odd counts that are still too large are split by their factors from CuEngine.Factors
            // until they fit or the factors run out.
            if (threadblocks > eng.maxGridSize[1])
            {
                var tmp_factors = CuEngine.Factors(threadblocks).GetEnumerator();
                while (threadblocks > eng.maxGridSize[1] && tmp_factors.MoveNext())
                {
                    threadblocks /= tmp_factors.Current;
                    threadblocks_fold *= tmp_factors.Current;
                }
            }

            using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
            {
                c = new CuComplexMatrix(elemType, targetSize);
                command.Add(CuPin.Get(c, true));
                command.functionInfo = CuMgr.GetCoreLibFunction(cudaFuncName);
                command.SetNumParameters(5);
                command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                command.SetParameter(1, ParamTypes.IntPtr, c.devicePtr);
                command.SetParameter(2, ParamTypes.Int, pre_dims.Prod());
                command.SetParameter(3, ParamTypes.Int, numTotalRows);
                command.SetParameter(4, ParamTypes.Int, post_dims.Prod());
                // Shared memory is one element per thread, threadsFirstPass times gridThreads
                // elements in total.
                command.SharedMemorySize = threadsFirstPass * gridThreads * ElemSize;
                command.threeDims = true;
                // The block shape is 1 by gridThreads by threadsFirstPass, and threeDims tells the
                // command to use all three block dimensions.
                command.SetBlockShape(1, gridThreads, threadsFirstPass);
                command.LaunchGrid(threadblocks_fold, threadblocks, 1);
            }

            // The kernel wrote c on the device, so its device copy is marked as the current one.
            c.SetDirty(CuMemFlags.DirtyInDevMem);
            return c;
        }

        /// <summary>
        /// Cumulative form of the dimension operation: the same thread layout is used, but the
        /// output keeps the full input shape because every position along the dimension gets a
        /// running value.
        /// </summary>
        private CuComplexMatrix RecursiveDimensionOperation(int dim, string cudaFuncName)
        {
            CuComplexMatrix c;

            // compute stuff
            var numTotalRows = dims[dim];
            var pre_dims = dims.Take(dim).ToArray();
            var post_dims = dims.Skip(dim + 1).ToArray();

            var eng = CuMgr.Engine;

            // Computing the target number of threads
            int numThreadsPerRow = System.Math.Max(1, (numTotalRows + eng.MaxThreadsPerBlock - 1) / eng.MaxThreadsPerBlock);
            int threadsFirstPass = Math2.NextPow2(numTotalRows / numThreadsPerRow);

            // What about even bigger grid sizes?
            int gridThreads = eng.MaxThreadsPerBlock / threadsFirstPass;
            int threadblocks = (pre_dims.Prod() * post_dims.Prod() + gridThreads - 1) / gridThreads;
            int threadblocks_fold = 1;

            // If we are exceeding the maximum grid size then we fold the threadblocks in the grid
            while (threadblocks > eng.maxGridSize[1] && (threadblocks & 1) == 0)
            { threadblocks /= 2; threadblocks_fold *= 2; }

            if (threadblocks > eng.maxGridSize[1])
            {
                var tmp_factors = CuEngine.Factors(threadblocks).GetEnumerator();
                while (threadblocks > eng.maxGridSize[1] && tmp_factors.MoveNext())
                {
                    threadblocks /= tmp_factors.Current;
                    threadblocks_fold *= tmp_factors.Current;
                }
            }

            using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
            {
                // Unlike DimensionOperation, the output uses dims unchanged, for example
                // {4,1000,3} in and {4,1000,3} out.
                c = new CuComplexMatrix(elemType, dims);
                command.Add(CuPin.Get(c, true));
                command.functionInfo = CuMgr.GetCoreLibFunction(cudaFuncName);
                command.SetNumParameters(5);
                command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                command.SetParameter(1, ParamTypes.IntPtr, c.devicePtr);
                command.SetParameter(2, ParamTypes.Int, pre_dims.Prod());
                command.SetParameter(3, ParamTypes.Int, numTotalRows);
                command.SetParameter(4, ParamTypes.Int, post_dims.Prod());
                command.SharedMemorySize = threadsFirstPass * gridThreads * ElemSize;
                command.threeDims = true;
                command.SetBlockShape(1, gridThreads, threadsFirstPass);
                command.LaunchGrid(threadblocks_fold, threadblocks, 1);
            }

            c.SetDirty(CuMemFlags.DirtyInDevMem);
            return c;
        }

        #region Sum, cumsum
        /// <summary>
        /// Sum along one dimension: runs csum2 through DimensionOperation when large or
        /// device-resident, otherwise the base sum on the host wrapped in a new instance.
        /// </summary>
        public override ComplexMatrix Sum(int dim)
        {
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
                return DimensionOperation(dim, "csum2");

            BeginRead();
            var c = base.Sum(dim);
            return new CuComplexMatrix(c.raw, c.dims);
        }

        public override ComplexMatrix Cumsum(int dim)
        {
            // A single element is its own cumulative sum, so a copy is returned without a launch.
            if (numel == 1)
                return Copy();

            CuComplexMatrix c;
            // Cumulative sums use the recursive launcher because the output keeps the full input
            // shape.
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
                c = RecursiveDimensionOperation(dim, "ccumsum1");
            else
            {
                BeginRead();
                c = new CuComplexMatrix(base.Cumsum(dim).raw, dims);
            }

            return c;
        }
        #endregion

        /// <summary>
        /// Product along one dimension, with the same device-or-host rule as Sum(dim).
        /// </summary>
        public override ComplexMatrix Prod(int dim)
        {
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
                return DimensionOperation(dim, "cprod2");

            BeginRead();
            var c = base.Prod(dim);
            return new CuComplexMatrix(c.raw, c.dims);
        }

        /// <summary>
        /// Cumulative product; unlike Cumsum there is no single-element shortcut, so a one-element
        /// matrix still goes through the usual decision.
        /// </summary>
        public override ComplexMatrix Cumprod(int dim)
        {
            CuComplexMatrix c;
            if (AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
                c = RecursiveDimensionOperation(dim, "ccumprod1");
            else
            {
                BeginRead();
                c = new CuComplexMatrix(base.Cumprod(dim).raw, dims);
            }

            return c;
        }

        /// <summary>
        /// Grand product with the same two-stage layout as Sum: cprod1 forms one partial product
        /// per block, and Prod on the small temporary multiplies them.
        /// </summary>
        public override Complex Prod()
        {
            Complex val = new Complex();

            if (AllocInDeviceMem(ElemSize, dims))
            {
                var eng = CuMgr.Engine;

                int threads = (int)System.Math.Min(numel, eng.MaxThreadsPerBlock);
                int blocks = System.Math.Min(2 * eng.NumStreamingProcessors, (numel + threads - 1) / threads).LongToInt();

                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    var tmp = new CuComplexMatrix(eng.settings.EnableCUDAPinnedHostMemory ? AllocationFlags.PinnedHostMem : AllocationFlags.None, elemType, blocks);
                    command.Add(CuPin.Get(tmp, true));

                    // stage 1: partial sums
                    command.functionInfo = CuMgr.GetCoreLibFunction("cprod1");
                    command.SetNumParameters(3);
                    command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, tmp.devicePtr);
                    command.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                    command.SharedMemorySize = threads * ElemSize;
                    command.SetBlockShape(1, threads, 1);
                    command.LaunchGrid(1, blocks, 1);

                    // stage 2: finish computation
                    tmp.BeginRead();
                    val = tmp.Prod();
                    tmp.Release();
                }
            }
            else
            {
                BeginRead();
                val = base.Prod();
            }

            return val;
        }
        #endregion

        #region Replicate
        /// <summary>
        /// Tiles the matrix cnt[i] times along each dimension, like repmat. cnt may have more
        /// entries than the matrix has dimensions, but not fewer.
        /// </summary>
        public override ComplexMatrix Replicate(int[] cnt)
        {
            if (cnt.Length < numdims)
                throw new ArgumentException(String.Format("'repmat': the multiplication vector should have {0} components!", numdims));

            CuComplexMatrix c;
            // The source dimensions are padded with ones up to cnt.Length; for example, dims {2,3}
            // with cnt {2,2,4} give exdims {2,3,1} and an output of {4,6,4}.
            var exdims = dims.ExtendOnes(cnt.Length);

            // The size test uses the output's element count, since the output can be much larger
            // than the source.
            if (AllocInDeviceMem(ElemSize, CoreUtils.PointwiseProd(exdims, cnt)) || PreferGPUOperation())
            {
                // Kernels exist for up to six dimensions; more dimensions fall through to the host
                // implementation.
                if (exdims.Length <= 6)
                {
                    using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        int[] newdim = CoreUtils.PointwiseProd(exdims, cnt);
                        c = new CuComplexMatrix(elemType, newdim);
                        command.Add(CuPin.Get(c, true));

                        int p = 0;
                        // The kernel name carries the dimension count, for example creplicatemtx3
                        // in the example above.
                        command.functionInfo = CuMgr.GetCoreLibFunction("creplicatemtx" + exdims.Length);
                        command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                        command.SetParameter(p++, ParamTypes.IntPtr, c.deviceptr);
                        for (int i = 0; i < exdims.Length; i++)
                            command.SetParameter(p++, ParamTypes.Int, exdims[i]);
                        for (int i = 0; i < exdims.Length; i++)
                            command.SetParameter(p++, ParamTypes.Int, cnt[i]);
                        // The parameter count is only known after both dimension loops, so it is
                        // set last: 2 pointers plus 2 ints per dimension.
                        command.SetNumParameters(p);

                        // The launch width is sized from this matrix's element count through
                        // NextPow2, capped at MIN_WORKDIM = 65536.
                        command.Launch(1, System.Math.Min(Math2.NextPow2(numel.LongToInt()), MIN_WORKDIM), 1);
                    }
                    return c;
                }
            }

            // Host fallback, also taken for more than six dimensions.
            BeginRead();
            var a = base.Replicate(cnt);
            c = new CuComplexMatrix(a.raw, a.dims);

            return c;
        }
        #endregion

        #region Reshape
        /// <summary>
        /// Uses the allocation flags reported by the runtime API, so reshape results follow the
        /// current global allocation policy.
        /// </summary>
        public override ComplexMatrix Reshape(params int[] new_dims)
        {
            return Reshape(GetAllocationFlags(), new_dims);
        }

        public ComplexMatrix Reshape(AllocationFlags allocationFlags, params int[] new_dims)
        {
            // Only the shape may change; for example, a 4x6 matrix can become 2x12 or 24 elements
            // in a row, but not 5x5.
            if (new_dims.Prod64() != numel)
                throw new InvalidOperationException("'reshape': the number of elements may not change!");

            CuComplexMatrix c;
            // The device path copies the bytes straight into a new buffer, so the element order is
            // kept and only the dimension list changes.
            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                c = new CuComplexMatrix(allocationFlags, elemType, new_dims);

                // A zero-element matrix gets no copy command, because there are no bytes to move.
                if( c.numel > 0 )
                    using (var command = CuMgr.CreateCommand(CuPin.Get(this, false)))
                    {
                        command.Add(CuPin.Get(c, true));
                        command.CopyDeviceToDevice(devicePtr, c.devicePtr, (uint)(ElemSize * numel));
                    }
            }
            else
            {
                // Host path: a new array of numel elements is filled by Array.Copy and wrapped
                // with the new dimensions and flags.
                BeginRead();
                var smpl = GenericTypes.NewArray(elemType, numel);
                Array.Copy(elem, smpl, numel);
                c = new CuComplexMatrix(allocationFlags, smpl, new_dims);
            }

            return c;
        }
        #endregion

        #region Preserve operations
        /// <summary>
        /// Copies whichever copies of the data this matrix holds, device and/or host, into target,
        /// then gives target the same flags. target must be a CuComplexMatrix, or the cast throws.
        /// </summary>
        public override void CopyPreserved(ComplexMatrix target)
        {
            CuComplexMatrix ctarget = (CuComplexMatrix)target;

            // The device copy is duplicated only when one exists and there is at least one
            // element.
            if ((flags & CuMemFlags.InDeviceMemory) > 0 && numel > 0)
            {
                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    command.Add(CuPin.Get(ctarget, true));
                    command.CopyDeviceToDevice(devicePtr, ctarget.devicePtr, (uint)(ElemSize * numel));
                }
            }

            // The host copy is duplicated when present, after allocating the target's host array
            // if needed.
            if ((flags & CuMemFlags.InSystemMemory) > 0)
            {
                if (ctarget.elem == null)
                    ctarget.elem = CpuMgr.Allocate(elemType, numel, ElemSize);

                Array.Copy(elem, ctarget.elem, elem.Length);
            }

            // The target takes over the flags unchanged, including the dirty bits, so both
            // matrices agree on which copy is current.
            ctarget.flags = flags;
        }
        #endregion

        #region Shuffle
        /// <summary>
        /// Permutes the dimensions into a new matrix using the runtime's default allocation flags.
        /// </summary>
        public override ComplexMatrix ShuffleDims(int[] shuffle)
        {
            return ShuffleDims(GetAllocationFlags(), shuffle);
        }

        public ComplexMatrix ShuffleDims(AllocationFlags allocationFlags, int[] shuffle)
        {
            // A 1-D matrix with a one-entry permutation has nothing to permute, so it is simply
            // copied.
            if (shuffle.Length == 1 && numdims == 1)
                return Copy();

            CuComplexMatrix c;
            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || AllocInDeviceMem(ElemSize, dims) || PreferGPUOperation())
            {
                // Up to six dimensions use the cshuffledims kernels; more fall through to the
                // host.
                if (numdims <= 6)
                {
                    using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                    {
                        int[] targetSize, targetSkip;
                        // CalcShuffleDimStrides supplies the permuted sizes and, for each target
                        // dimension, the matching stride in the source.
                        CoreUtils.CalcShuffleDimStrides(dims, shuffle, out targetSize, out targetSkip);

                        c = new CuComplexMatrix(allocationFlags, elemType, targetSize);
                        command.Add(CuPin.Get(c, true));

                        int p = 0;
                        int num = shuffle.Length;

                        // The kernel name carries the permutation length, for example
                        // cshuffledims3 for a 3-D permutation.
                        command.functionInfo = CuMgr.GetCoreLibFunction("cshuffledims" + num);
                        command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                        command.SetParameter(p++, ParamTypes.IntPtr, c.deviceptr);

                        // write target sizes
                        for (int i = 0; i < num; i++)
                            command.SetParameter(p++, ParamTypes.Int, targetSize[i]);

                        // write target strides
                        for (int i = 0; i < num; i++)
                            command.SetParameter(p++, ParamTypes.Int, targetSkip[i]);

                        command.SetNumParameters(p);
                        // As in Replicate, the launch width is NextPow2 of the element count,
                        // capped at 65536.
                        command.Launch(1, System.Math.Min(Math2.NextPow2(numel.LongToInt()), MIN_WORKDIM), 1);
                    }
                    return c;
                }
            }

            BeginRead();
            var a = base.ShuffleDims(shuffle);
            c = new CuComplexMatrix(allocationFlags, a.raw, a.dims);

            return c;
        }
        #endregion

        #region Real and imaginary parts
        /// <summary>
        /// Maps a complex element type to its real counterpart: FltComplex to float and Complex to
        /// double. Any other type throws.
        /// </summary>
        private static Type GetRealType(Type elemType)
        {
            if (elemType == typeof(FltComplex))
                return typeof(float);
            if (elemType == typeof(Complex))
                return typeof(double);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Inverse of GetRealType: float to FltComplex and double to Complex. Any other type
        /// throws.
        /// </summary>
        private static Type GetComplexType(Type elemType)
        {
            if (elemType == typeof(float))
                return typeof(FltComplex);
            if (elemType == typeof(double))
                return typeof(Complex);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Precision tag for the real part, used to check that a real operand matches this matrix
        /// before a mixed kernel runs.
        /// </summary>
        private MatrixElemTypeId GetRealElemTypeId()
        {
            return is_singleprec_cplx_mtx ? MatrixElemTypeId.Single : MatrixElemTypeId.Double;
        }


        /// <summary>
        /// Obtains either the real or imaginary part of the complex matrix.
        /// </summary>
        /// <param name="real">True if the real part should be returned, false if the imaginary part should be returned</param>
        private Matrix RealImag(bool real)
        {
            CuMatrix c;

            // Same device-or-host rule as Map: large data, or a device copy that is current.
            if (AllocInDeviceMem( ElemSize, dims) || PreferGPUOperation())
            {
                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    int inner = dims.Skip(1).Prod();
                    c = new CuMatrix(GetRealType(elemType), dims);
                    command.Add(CuPin.Get(c, true));

                    // One helper serves both parts; cre or cim is chosen by the flag.
                    string functionName = real ? "cre" : "cim";

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(4);
                    command.SetParameter(0, ParamTypes.IntPtr, devicePtr);
                    command.SetParameter(1, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(2, ParamTypes.Int, dim1);
                    command.SetParameter(3, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, dim1, inner, 1);
                }
            }
            else
            {
                BeginRead();

                // The host result keeps the base class's real element type and is wrapped as a
                // CuMatrix.
                Matrix re_im = real ? base.RealPart() : base.ImagPart();
                c = new CuMatrix(re_im.elemType, re_im.raw, re_im.dims);
            }

            return c;
        }

        /// <summary>
        /// Builds a complex matrix whose real parts come from re, with the complex precision
        /// matched to re's element type.
        /// </summary>
        public static CuComplexMatrix MakeComplex(CuMatrix re)
        {
            CuComplexMatrix c;
            Type ct = GetComplexType(re.elemType);

            // The size test uses the complex element size, so the output's bytes decide; a float
            // matrix is judged with 8-byte elements.
            if (AllocInDeviceMem(Marshal.SizeOf(ct), re.dims) || re.PreferGPUOperation())
            {
                using (var command = CuMgr.CreateCommand(CuPin.Get(re)))
                {
                    int inner = re.dims.Skip(1).Prod();
                    c = new CuComplexMatrix(ct, re.dims);
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction("cmakecomplex1");
                    command.SetNumParameters(4);
                    command.SetParameter(0, ParamTypes.IntPtr, re.deviceptr);
                    command.SetParameter(1, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(2, ParamTypes.Int, re.dim1);
                    command.SetParameter(3, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, re.dim1, inner, 1);
                }
            }
            else
            {
                re.BeginRead();
                // Host path: every element is built from re through the init-function constructor,
                // which runs the lambda once per index.
                c = new CuComplexMatrix(ct, re.dims, (int[] ind) => new Complex(re[ind]));
            }

            return c;
        }

        /// <summary>
        /// Combines a real and an imaginary matrix of compatible dimensions into one complex
        /// matrix.
        /// </summary>
        public static CuComplexMatrix MakeComplex(CuMatrix re, CuMatrix im)
        {
            Matrix.CheckCompatibleDimensions(re, im);

            CuComplexMatrix c;
            Type ct = GetComplexType(re.elemType);

            // The device path is taken for large outputs, or when either input has a current
            // device copy.
            if (AllocInDeviceMem(Marshal.SizeOf(ct), re.dims) || re.PreferGPUOperation() || im.PreferGPUOperation())
            {
                using (var command = CuMgr.CreateCommand(CuPin.Get(re), CuPin.Get(im)))
                {
                    int inner = re.dims.Skip(1).Prod();
                    c = new CuComplexMatrix(GetComplexType(re.elemType), re.dims);
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction("cmakecomplex2");
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.IntPtr, re.deviceptr);
                    command.SetParameter(1, ParamTypes.IntPtr, im.deviceptr);
                    command.SetParameter(2, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(3, ParamTypes.Int, re.dim1);
                    command.SetParameter(4, ParamTypes.Int, inner);
                    CheckDimensionsAndLaunch(command, re.dim1, inner, 1);
                }
            }
            else
            {
                re.BeginRead();
                // Host path: re's host copy is refreshed first, and each element pairs re[ind]
                // with im[ind].
                c = new CuComplexMatrix(ct, re.dims, (int[] ind) => new Complex(re[ind], im[ind]));
            }

            return c;
        }

        public override Matrix RealPart()
        {
            return RealImag(true);
        }

        public override Matrix ImagPart()
        {
            return RealImag(false);
        }
        #endregion

        #region CopyFrom et al.
        /// <summary>
        /// Asks the runtime API for its current default allocation flags; Reshape, Copy and
        /// ShuffleDims use these when no flags are given.
        /// </summary>
        private AllocationFlags GetAllocationFlags()
        {
            return CuMgr.Engine.RuntimeAPI.GetAllocationFlags();
        }

        /// <summary>
        /// Copying is a reshape to the same dimensions, so it takes the same device or host path as
        /// Reshape.
        /// </summary>
        public override ComplexMatrix Copy()
        {
            return Reshape(dims);
        }

        public ComplexMatrix Copy(AllocationFlags allocationFlags)
        {
            return Reshape(allocationFlags, dims);
        }
        #endregion

        #region Memory Concatenation
        /// <summary>
        /// Stacks the matrices along the first dimension. All inputs must have the same dim2 and be
        /// at most 2-D, and the array must not be empty, because x[0] is read first.
        /// </summary>
        public static CuComplexMatrix VertCat(AllocationFlags allocationFlags, params CuComplexMatrix[] x)
        {
            int dim1 = 0;
            // dim2 is taken from the first matrix and checked against every other; dim1 grows by
            // each matrix's row count.
            int dim2 = x[0].dim2;

            foreach (var mtx in x)
            {
                if (mtx.dim2 != dim2)
                    throw new InvalidOperationException("VertCat: matrix dimensions are incompatible!");

                if (mtx.dim3 > 1)
                    throw new InvalidOperationException("VertCat not supported for 3-D data!");

                dim1 += mtx.dim1;
            }

            CuComplexMatrix res;
            int offset = 0;

            // allocate output array
            if ((allocationFlags & AllocationFlags.ForceGPUTarget) > 0 || AllocInDeviceMem(x[0].ElemSize, dim1, dim2))
            {
                // allocate output array and copy
                res = new CuComplexMatrix(allocationFlags, x[0].elemType, dim1, dim2);
                // The output is pinned as written, and each input is added to the same command
                // just before its copy.
                using (var command = CuMgr.CreateCommand(CuPin.Get(res, true)))
                {
                    foreach (var mtx in x)
                    {
                        command.Add(CuPin.Get(mtx));
                        // Each input's bytes are copied whole at a byte offset of rows-so-far
                        // times dim2 times ElemSize. For example, after a 2x3 double-complex
                        // block, the next block starts at 2*3*16 = 96 bytes.
                        command.CopyDeviceToDevice(mtx.devicePtr, (CUdeviceptr)((ulong)res.devicePtr + (ulong)(offset * dim2 * res.ElemSize)), (uint)(mtx.dim1 * dim2 * res.ElemSize));
                        offset += mtx.dim1;
                    }
                }
            }
            else
            {
                // Small results are concatenated on the host by the base class and wrapped.
                var e = ComplexMatrix.VertCat(x);
                res = new CuComplexMatrix(e.raw, dim1, dim2);
            }

            return res;
        }
        #endregion

        #region GetSlice (c = a[ti|i])

        /// <summary>
        /// Gathers the elements addressed by one index vector per dimension. Indices must be 1-D,
        /// of a single element type, and at least as many as the matrix has dimensions.
        /// </summary>
        public CuComplexMatrix GetSlice(CuMatrix[] indices, BoundaryExtensionModes boundExt)
        {
            if (indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId))
                throw new InvalidOperationException("Indices should be of the same type!");

            if (indices.Length < numdims)
                throw new InvalidOperationException(String.Format("The number of indices should be at least {0}!", numdims));

            CuComplexMatrix c;
            // The output shape is the lengths of the index vectors; for example, index vectors of
            // 3 and 5 elements give a 3x5 result.
            var outsize = indices.Map(ind => ind.numel.LongToInt());

            // The device path also requires that this matrix has no host copy and fewer than 6
            // dimensions; otherwise the base GetSlice runs.
            if (AllocInDeviceMem(ElemSize, outsize) && (flags & CuMemFlags.InSystemMemory) == 0 && numdims < 6)
            {
                // all sequences?
                if (indices.All(index => index.IsSequence))
                    return GetSliceBySequence(indices);

                // The kernel name is built from the dimension count, an optional zeroext_ prefix
                // for zero boundary extension, the fixed cscalar tag and the index element type.
                string functionName = String.Format("cube{3}_slice_get_{2}{0}_{1}", "cscalar", indices[0].ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty, numdims);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
                {
                    // Every index vector is pinned, but only the first numdims are passed to the
                    // kernel below.
                    for (int i = 0; i < indices.Length; i++)
                        command.Add(CuPin.Get(indices[i]));

                    c = new CuComplexMatrix(elemType, outsize);
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);

                    int p = 0;
                    // Parameter layout: source pointer, source dimensions, destination pointer,
                    // destination dimensions, then one index pointer per dimension.
                    command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.Int, dims[i]);

                    command.SetParameter(p++, ParamTypes.IntPtr, c.devicePtr);
                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.Int, c.dims[i]);

                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.IntPtr, indices[i].deviceptr);

                    // The count is set after the loops because it depends on numdims: 2 +
                    // 3*numdims parameters.
                    command.SetNumParameters(p);
                    command.Launch(1, System.Math.Min(Math2.NextPow2(c.numel.LongToInt()), MIN_WORKDIM), 1);
                }
            }
            else
            {
                // fallback solution
                var r = base.GetSlice(indices, boundExt);
                // The base class is used as the fallback, and its result is wrapped with the same
                // output shape.
                c = new CuComplexMatrix(r.raw, outsize);
            }

            return c;
        }
        #endregion

        #region PutSlice (a[ti|i] = x)
        /// <summary>
        /// Scatters x into the positions selected by one index vector per dimension. The same
        /// validation and device conditions as GetSlice apply, but the size test uses this matrix's
        /// dimensions.
        /// </summary>
        public void PutSlice(CuMatrix[] indices, CuComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            if (indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            if (indices.Length < numdims)
                throw new InvalidOperationException(String.Format("The number of indices should be at least {0}!", numdims));

            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId))
                throw new InvalidOperationException("Indices should be of the same type!");

            if (AllocInDeviceMem(ElemSize, dims) && (flags & CuMemFlags.InSystemMemory) == 0 && numdims < 6)
            {
                // all sequences?
                if (indices.All(index => index.IsSequence))
                {
                    PutSliceBySequence(x, indices);
                    return;
                }

                string functionName = String.Format("cube{3}_slice_put_{2}{0}_{1}", "cscalar", indices[0].ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty, numdims);

                // This matrix is pinned as written, and x and every index vector as inputs.
                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x)))
                {
                    for (int i = 0; i < indices.Length; i++)
                        command.Add(CuPin.Get(indices[i]));

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);

                    var xdims = x.dims;

                    // When x has fewer dimensions than this matrix, its shape is spread over the
                    // indexed dimensions: a singleton index gets 1, and every other index takes
                    // the next length of x.
                    if (x.numdims < numdims)
                    {
                        xdims = new int[numdims];
                        int j = 0;

                        for (int i = 0; i < indices.Length; i++)
                        {
                            // For example, with index lengths {1,4,5} and x of 4x5, xdims becomes
                            // {1,4,5}.
                            if (indices[i].numel == 1)
                                xdims[i] = 1;
                            else
                                xdims[i] = x.length(j++);
                        }
                    }

                    // Parameter layout: x pointer and its expanded dimensions, this pointer and
                    // its dimensions, then the index pointers.
                    int p = 0;
                    command.SetParameter(p++, ParamTypes.IntPtr, x.devicePtr);
                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.Int, xdims[i]);

                    command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.Int, dims[i]);

                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.IntPtr, indices[i].deviceptr);

                    command.SetNumParameters(p);
                    // The launch width follows x's element count, one element per position to be
                    // written.
                    command.Launch(1, System.Math.Min(Math2.NextPow2(x.numel.LongToInt()), MIN_WORKDIM), 1);
                }
            }
            else
                base.PutSlice(indices, x, boundExt);
        }

        /// <summary>
        /// Writes one complex value into every selected position, with the same validation and
        /// device conditions as PutSlice.
        /// </summary>
        public void PutSliceConstant(CuMatrix[] indices, Complex x, BoundaryExtensionModes boundExt)
        {
            if (indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId))
                throw new InvalidOperationException("Indices should be of the same type!");

            if (indices.Length < numdims)
                throw new InvalidOperationException(String.Format("The number of indices should be at least {0}!", numdims));

            if (AllocInDeviceMem(ElemSize, dims) && (flags & CuMemFlags.InSystemMemory) == 0 & numdims < 6)
            {
                // all sequences?
                if (indices.All(index => index.IsSequence))
                {
                    PutSliceConstBySequence(x, indices);
                    return;
                }

                // Same naming scheme as the other slice kernels, with the put_const infix.
                string functionName = String.Format("cube{3}_slice_put_const_{2}{0}_{1}", "cscalar", indices[0].ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty, numdims);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true)))
                {
                    for (int i = 0; i < indices.Length; i++)
                        command.Add(CuPin.Get(indices[i]));

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);

                    int p = 0;
                    // The constant is passed as a Scalar parameter and is followed by the index
                    // lengths that form the written region.
                    command.SetParameter(p++, ParamTypes.Scalar, x);
                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.Int, indices[i].numel);
                    command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.Int, dims[i]);

                    for (int i = 0; i < numdims; i++)
                        command.SetParameter(p++, ParamTypes.IntPtr, indices[i].deviceptr);

                    command.SetNumParameters(p);
                    // The launch width is the product of the index lengths; for example, indices
                    // of 4 and 5 elements give NextPow2(20), below the 65536 cap.
                    command.Launch(1, System.Math.Min(Math2.NextPow2(CoreUtils.Prod(indices.Map(ind => ind.numel.LongToInt()))), MIN_WORKDIM), 1);
                }
            }
            else
                base.PutSliceConstant(indices, x, boundExt);
        }

        #region Subsequence handling
        /// <summary>
        /// Reads start and step from the first two entries of a sequence index, then trims the
        /// sequence to the part that lies inside dimension dim.
        /// </summary>
        private void ParseSequence(CuMatrix ind, int dim, out int startVal, out int stepVal, out int length)
        {
            // read the seq description
            ind.BeginRead();
            startVal = (int)ind[0];
            // A one-element sequence gets step 1; otherwise the step is the difference of the
            // first two entries, which must not be zero.
            stepVal = ind.numel == 1 ? 1 : (int)ind[1] - startVal;
            length = ind.numel.LongToInt();

            // assert step value != 0
            if (stepVal == 0)
                throw new InvalidOperationException("Slice index has zero step value!");

            // handle negative start values
            if (startVal < 0)
            {
                // Leading negative positions are skipped by moving the start up a whole number of
                // steps. For example, start -3, step 2, length 5 gives numneg 2, start 1, length
                // 3.
                int numneg = ((-startVal) + stepVal - 1) / stepVal;
                startVal += stepVal * numneg;
                length = System.Math.Max(length - numneg, 0);
            }

            // 1-D matrices are bounded by their total element count, and others by the length of
            // the given dimension.
            int dimsize = numdims == 1 ? numel.LongToInt() : this.length(dim);

            // handle out of range values
            int numoor = (startVal + stepVal * length - dimsize);
            if( numoor >= 0 )
            {
                // Positions past the end are dropped in whole steps. Continuing the example with a
                // size of 4: numoor = 1 + 2*3 - 4 = 3, 3/2 = 1, so the length becomes 2 and covers
                // positions 1 and 3.
                numoor /= stepVal;
                length = System.Math.Max(length - numoor, 0);
            }
        }

        /// <summary>
        /// Gathers a slice described only by start, step and length per dimension, so no index
        /// arrays are read on the device. The result's shape is the trimmed lengths.
        /// </summary>
        private CuComplexMatrix GetSliceBySequence(params CuMatrix[] indices)
        {
            // note that the indices are 1-d vectors marked digitally that represent sequences: first element is the start value, second value is the step value

            string functionName = String.Format("cube{0}_slice_get_seq_{1}", indices.Length, "cscalar");

            int[] startVal = new int[indices.Length];
            int[] stepVal = new int[indices.Length];
            int[] length = new int[indices.Length];

            for (int i = 0; i < indices.Length; i++)
                ParseSequence(indices[i], i, out startVal[i], out stepVal[i], out length[i]);

            CuComplexMatrix res;
            int p = 0;

            using (var command = CuMgr.CreateCommand(CuPin.Get(this)))
            {
                // The result dimensions are the trimmed sequence lengths.
                res = new CuComplexMatrix(elemType, length);
                command.Add(CuPin.Get(res, true));

                command.functionInfo = CuMgr.GetCoreLibFunction(functionName);

                command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                // A single index addresses the flat storage, so its dimension is the total element
                // count instead of length(0).
                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, indices.Length == 1 ? numel.LongToInt() : this.length(i));

                // if 2-d / 3-d cuda, add padding
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0)
                    command.SetParameter(p++, ParamTypes.Int, 0);

                // After an odd number of 4-byte ints on a 64-bit build, the zero added above makes
                // the count even, so the next pointer parameter starts on an 8-byte boundary.
                command.SetParameter(p++, ParamTypes.IntPtr, res.devicePtr);
                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, length[i]);

                // if 2-d / 3-d cuda, add padding
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0)
                    command.SetParameter(p++, ParamTypes.Int, 0);

                // Starts and then steps follow, one per index, in the same order as the
                // dimensions.
                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, startVal[i]);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, stepVal[i]);

                command.SetNumParameters(p);
                // One thread per result element, up to the 65536 cap.
                command.Launch(1, System.Math.Min(Math2.NextPow2(res.numel.LongToInt()), MIN_WORKDIM), 1);
            }

            return res;
        }

        /// <summary>
        /// Writes x into a slice described by sequences, with the same parameter layout as
        /// GetSliceBySequence but with x as the source and this matrix as the target.
        /// </summary>
        private void PutSliceBySequence(CuComplexMatrix x, params CuMatrix[] indices)
        {
            // note that the indices are 1-d vectors marked digitally that represent sequences: first element is the start value, second value is the step value

            string functionName = String.Format("cube{0}_slice_put_seq_{1}", indices.Length, "cscalar");

            int[] startVal = new int[indices.Length];
            int[] stepVal = new int[indices.Length];
            int[] length = new int[indices.Length];

            for (int i = 0; i < indices.Length; i++)
                ParseSequence(indices[i], i, out startVal[i], out stepVal[i], out length[i]);

            int p = 0;
            using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x)))
            {
                command.functionInfo = CuMgr.GetCoreLibFunction(functionName);

                // The source extents come from x: its element count for one index, or its length
                // in each dimension otherwise.
                command.SetParameter(p++, ParamTypes.IntPtr, x.devicePtr);
                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, indices.Length == 1 ? x.numel.LongToInt() : x.length(i));

                // if 2-d / 3-d cuda, add padding
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0)
                    command.SetParameter(p++, ParamTypes.Int, 0);

                // The same alignment padding follows the target's dimensions as well when the
                // index count is odd on a 64-bit build.
                command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);
                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, indices.Length == 1 ? numel.LongToInt() : this.length(i));

                // if 2-d / 3-d cuda, add padding
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0)
                    command.SetParameter(p++, ParamTypes.Int, 0);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, startVal[i]);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, stepVal[i]);

                command.SetNumParameters(p);
                command.Launch(1, System.Math.Min(Math2.NextPow2(x.numel.LongToInt()), MIN_WORKDIM), 1);
            }
        }

        /// <summary>
        /// Fills a sequence-described slice with one value; here the trimmed lengths come last in
        /// the parameter list, after starts and steps.
        /// </summary>
        private void PutSliceConstBySequence(Complex x, params CuMatrix[] indices)
        {
            // Note that the indices are 1-d vectors marked digitally that represent sequences: first element is the start value, second value is the step value

            string functionName = String.Format("cube{0}_slice_put_const_seq_{1}", indices.Length, "cscalar");

            int[] startVal = new int[indices.Length];
            int[] stepVal = new int[indices.Length];
            int[] length = new int[indices.Length];

            for (int i = 0; i < indices.Length; i++)
                ParseSequence(indices[i], i, out startVal[i], out stepVal[i], out length[i]);

            int p = 0;
            using (var command = CuMgr.CreateCommand(CuPin.Get(this, true)))
            {
                command.functionInfo = CuMgr.GetCoreLibFunction(functionName);

                // The value comes first and then the target pointer; there is no source buffer to
                // describe.
                command.SetParameter(p++, ParamTypes.Scalar, x);
                command.SetParameter(p++, ParamTypes.IntPtr, devicePtr);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, indices.Length == 1 ? numel.LongToInt() : this.length(i));

                // if 2-d / 3-d cuda, add padding
                if (CuEngine.CUDA64 && (indices.Length & 1) > 0)
                    command.SetParameter(p++, ParamTypes.Int, 0);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, startVal[i]);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, stepVal[i]);

                for (int i = 0; i < indices.Length; i++)
                    command.SetParameter(p++, ParamTypes.Int, length[i]);

                command.SetNumParameters(p);
                // Launch width is the product of the trimmed lengths, for example lengths 2 and 3
                // give NextPow2(6), capped at 65536.
                command.Launch(1, System.Math.Min(Math2.NextPow2(CoreUtils.Prod(length)), MIN_WORKDIM), 1);
            }
        }
        #endregion
        #endregion

        #region Dispose
        /// <summary>
        /// EXPERIMENTAL --- Dispose CPU memory resources
        /// </summary>
        public void DisposeCpuResources()
        {
            // The data is first made current on the device, and only then are the host copy and
            // its flag dropped, so no data is lost.
            TestAccess(CuMemFlags.InDeviceMemory);
            flags &= ~CuMemFlags.InSystemMemory;
            elem = null;
        }

        public override String ToString()
        {
            // Flags equal to None only after Dispose, so a disposed matrix prints a marker instead
            // of reading freed data.
            if (flags == CuMemFlags.None)
                return "[DISPOSED]";

            return base.ToString();
        }

        public override bool IsDisposed
        {
            get { return flags == CuMemFlags.None; }
        }
        #endregion

        #region Utility: Check dimensions and launch
        /// <summary>
        /// Just a simple wrapper that launches the command, allowing the grid to be larger than the data dimensions.
        /// </summary>
        private static void CheckDimensionsAndLaunch(CuCommand cmd, int dim1, int dim2, int dim3)
        {
            // All grid-sized launches in this class go through this wrapper, which asks the
            // command to cover at least the given extents.
            cmd.LaunchAllowOversizing(dim1, dim2, dim3);
        }

        private long CalculateAllocationSizeBytes()
        {
            // Byte size of the device buffer: for example, 1000 double-complex elements give 16000
            // bytes.
            return ElemSize * numel;
        }
        #endregion

        #region Memory management
        /// <summary>
        /// The sizes of the two complex structs are hard-coded as 8 and 16 bytes; any other type
        /// falls back to Marshal.SizeOf.
        /// </summary>
        public int ElemSize { get { return elemType == typeof(FltComplex) ? 8 : (elemType == typeof(Complex) ? 16 : Marshal.SizeOf(elemType)); } }

        public override void Dispose()
        {
            // The base class is disposed first; the device part below runs only once, because it
            // ends by setting flags to None.
            base.Dispose();

            if (flags != CuMemFlags.None)
            {
                // With pinned or unified memory, unsafeArray points into the device allocation, so
                // the view is dropped before that memory is freed.
                if ((flags & (CuMemFlags.PinnedHostMem | CuMemFlags.UnifiedMem)) > 0)
                    unsafeArray = null;

                if (devicePtr != 0)
                {
                    CuEngine eng = CuMgr.Engine;
                    // Free receives the same byte count and flags as the allocation so the engine
                    // can return the buffer to the right pool.
                    eng.Free(typeof(byte), ref devicePtr, CalculateAllocationSizeBytes(), flags);
                }

                elem = null;
                flags = CuMemFlags.None;
                // total_count drops exactly once per instance, because the flags guard keeps a
                // second Dispose out of this block.
                total_count--;
            }
        }
        #endregion

        #region IPinnableObject
        void IPinnableObject.InternalAddRef()
        {
            // Reference counting requested by the pinning machinery maps onto the matrix's own
            // Addref and Release.
            Addref();
        }

        void IPinnableObject.InternalReleaseRef()
        {
            Release();
        }

        long IPinnableObject.EstimateMemoryFootprint()
        {
            // The memory estimate is the device buffer size, the same value used for allocation
            // and freeing.
            return CalculateAllocationSizeBytes();
        }

        /// <summary>
        /// Allocates the device buffer and, when the allocator or the flags call for pinned or
        /// unified memory, exposes that buffer as the host-side unsafe array.
        /// </summary>
        void IPinnableObject.AcquireDeviceResources()
        {
            CuEngine eng = CuMgr.Engine;
            devicePtr = eng.Allocate(typeof(byte), CalculateAllocationSizeBytes(), this, flags);

            var allocatorType = eng.memoryMgr.AllocatorType;
            // Pinned memory is chosen by a pinned-memory allocator or the matrix's own
            // PinnedHostMem flag, and it takes precedence over unified memory.
            bool usePinnedMem = allocatorType == CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory || (flags & CuMemFlags.PinnedHostMem) > 0;
            bool useUnifiedMem = !usePinnedMem && (allocatorType == CuMemoryMgr.AllocatorTypes.UnifiedMemory || (flags & CuMemFlags.UnifiedMem) > 0);

            if (usePinnedMem)
            {
                flags |= CuMemFlags.PinnedHostMem;
                // The device pointer value doubles as the host address of the pinned buffer, so
                // the unsafe array views the same bytes the kernels use.
                unsafeArray = new PinnedHostMemUnsafeArray(new IntPtr((long)(ulong)devicePtr), numel, numel * ElemSize, false);
            }
            else if (useUnifiedMem)
            {
                flags |= CuMemFlags.UnifiedMem;
                unsafeArray = new PinnedHostMemUnsafeArray(new IntPtr((long)(ulong)devicePtr), numel, numel * ElemSize, false);

                // After a unified allocation the engine is synchronised before the host-visible
                // view is used.
                eng.Synchronize();
            }
        }

        /// <summary>
        /// Releases the device buffer only after TestAccess has brought the data back to the host,
        /// so the host copy remains valid.
        /// </summary>
        void IPinnableObject.DisposeDeviceResources()
        {
            TestAccess(CuMemFlags.InSystemMemory);

            if ((flags & (CuMemFlags.PinnedHostMem | CuMemFlags.UnifiedMem)) > 0)
                unsafeArray = null;

            // The residency and memory-kind bits are cleared before Free, so the engine receives
            // the reduced flags.
            flags &= ~(CuMemFlags.InDeviceMemory | CuMemFlags.PinnedHostMem | CuMemFlags.UnifiedMem);
            if (devicePtr != 0)
                CuMgr.Engine.Free(typeof(byte), ref devicePtr, CalculateAllocationSizeBytes(), flags);
        }

        /// <summary>
        /// Called by the pinning machinery after a kernel has written this matrix on the device.
        /// </summary>
        void IPinnableObject.SetDirtyInDeviceMemory()
        {
            SetDirty(CuMemFlags.DirtyInDevMem);
        }

        void IPinnableObject.SetDirtyInSystemMemory()
        {
            SetDirty(CuMemFlags.DirtyInSysMem);
        }

        CuMemFlags IPinnableObject.MemFlags
        {
            // The flags are exposed so that the pinning machinery and the operation overloads can
            // test residency, for example through b.MemFlags.
            get { return flags; }
        }

        int IPinnableObject.GetOid()
        {
            // Returns the engine-issued object identifier assigned at construction.
            return oid;
        }
        #endregion

        #region Memory control
        /// <summary>
        /// Notify the matrix that the storage buffer might have changed. This will be called automatically from within the library.
        /// Calling this method may safe memory copy operations (it will also set the dirty flags)
        /// </summary>
        /// <param name="stream"></param>
        public void TransferToManagedMemory(CuStream stream)
        {
            // Makes the managed array current from the pinned or unified buffer. The buffer must
            // not still be written by the GPU, so the matching synchronisation runs before the
            // base copy.
            if (unsafeArray != null) 
                unsafeArray.IsDirty = true;

            // Unified memory needs a full engine synchronisation; pinned memory needs only the
            // given stream, or the default stream when none is given.
            if ((flags & CuMemFlags.UnifiedMem) > 0)
                CuMgr.Engine.Synchronize();
            else
                if ((flags & (CuMemFlags.PinnedHostMem)) > 0)
                    if (stream == null) CuMgr.Engine.SynchronizeDefaultStream();
                    else stream.Synchronize();

            // The flags afterwards mark the managed array as present and dirty, so a later device
            // use will upload it again.
            base.TransferToManagedMemory();
            flags &= ~CuMemFlags.DirtyInUnmanagedMem;
            flags |= CuMemFlags.InSystemMemory | CuMemFlags.DirtyInSysMem;
        }

        /// <summary>
        /// See <see cref="IPinnableObject.TransferToManagedMemory"/>
        /// </summary>
        public override void TransferToManagedMemory()
        {
            // Uses the default stream, because no stream is given.
            TransferToManagedMemory(null);
        }

        /// <summary>
        /// See <see cref="IPinnableObject.TransferToUnmanagedMemory"/>
        /// </summary>
        public override void TransferToUnmanagedMemory(bool nocopy)
        {
            // Flags the pinned view as needing an update before the base class pushes managed data
            // into unmanaged memory.
            if (unsafeArray != null) 
                unsafeArray.NeedsUpdate = true;

            // The base transfer is always asked to copy, whatever nocopy says.
            base.TransferToUnmanagedMemory(false);
            flags &= ~CuMemFlags.DirtyInSysMem;
            flags |= CuMemFlags.InUnmanagedMemory;

            // Unified memory is the device buffer itself, so filling the unmanaged copy also makes
            // the device copy current.
            if ((flags & CuMemFlags.UnifiedMem) > 0)
                flags |= CuMemFlags.InDeviceMemory;
        }
        #endregion

        #region Experimental slicing operations
        // cube_slice_get_element
        public CuComplexMatrix GetSlice(CuMatrix indices, BoundaryExtensionModes boundExt)
        {
            // 1-D gather; the result shape comes from ReshapeVectorDims with the index count.
            if (numdims != 1)
                throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1)
                throw new InvalidOperationException("Index argument should be a 1-D vector!");

            CuComplexMatrix c;
            var outsize = indices.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, outsize) || PreferGPUOperation())
            {
                // Sequence indices held in CPU memory use the sequence kernel, which needs only
                // start, step and length.
                if (indices.IsSequenceInCPUMem)
                    return GetSliceBySequence(indices);

                string functionName = String.Format("vector_slice_get_{2}{0}_{1}", "cscalar", indices.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this), CuPin.Get(indices)))
                {
                    c = new CuComplexMatrix(elemType, ReshapeVectorDims(outsize));
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(6);
                    command.SetParameter(0, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(1, ParamTypes.Int, numel.LongToInt());
                    command.SetParameter(2, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(3, ParamTypes.Int, c.numel.LongToInt());
                    command.SetParameter(4, ParamTypes.IntPtr, indices.deviceptr);
                    command.SetParameter(5, ParamTypes.Int, outsize);
                    // The grid is 1 by outsize, one thread per gathered element.
                    CheckDimensionsAndLaunch(command, 1, outsize, 1);
                }
            }
            else
            {
                // The host path expands the index with CompleteFakeSeq before handing it to the
                // base GetSlice.
                var r = base.GetSlice(indices.CompleteFakeSeq(), boundExt);
                c = new CuComplexMatrix(r.elemType, r.raw, ReshapeVectorDims(outsize));
            }

            return c;
        }

        /// <summary>
        /// 2-D gather with row and column index vectors; the output is outsize1 by outsize2.
        /// </summary>
        public CuComplexMatrix GetSlice(CuMatrix indices1, CuMatrix indices2, BoundaryExtensionModes boundExt)
        {
            if (numdims > 2)
                throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1)
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            CuComplexMatrix c;
            var outsize1 = indices1.numel.LongToInt();
            var outsize2 = indices2.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, outsize1, outsize2) || PreferGPUOperation())
            {
                if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem)
                    return GetSliceBySequence(indices1, indices2);

                string functionName = String.Format("matrix_slice_get_{2}{0}_{1}", "cscalar", indices1.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this), CuPin.Get(indices1), CuPin.Get(indices2)))
                {
                    c = new CuComplexMatrix(elemType, outsize1, outsize2);
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    // Ten parameters: source and its two dimensions, destination and its two
                    // dimensions, the two index pointers and the two index lengths.
                    command.SetNumParameters(10);
                    command.SetParameter(0, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(1, ParamTypes.Int, dim1);
                    command.SetParameter(2, ParamTypes.Int, dim2);
                    command.SetParameter(3, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(4, ParamTypes.Int, c.dim1);
                    command.SetParameter(5, ParamTypes.Int, c.dim2);
                    command.SetParameter(6, ParamTypes.IntPtr, indices1.deviceptr);
                    command.SetParameter(7, ParamTypes.IntPtr, indices2.deviceptr);
                    command.SetParameter(8, ParamTypes.Int, outsize1);
                    command.SetParameter(9, ParamTypes.Int, outsize2);
                    CheckDimensionsAndLaunch(command, outsize1, outsize2, 1);
                }
            }
            else
            {
                var tmp = base.GetSlice(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), boundExt);
                c = new CuComplexMatrix(tmp.elemType, tmp.raw, outsize1, outsize2);
            }

            return c;
        }

        /// <summary>
        /// 3-D gather; the same layout as the 2-D form with a third dimension and index vector,
        /// giving 14 parameters.
        /// </summary>
        public CuComplexMatrix GetSlice(CuMatrix indices1, CuMatrix indices2, CuMatrix indices3, BoundaryExtensionModes boundExt)
        {
            if (numdims > 3)
                throw new InvalidOperationException("This operation is only allowed for 3-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1)
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            CuComplexMatrix c;
            var outsize1 = indices1.numel.LongToInt();
            var outsize2 = indices2.numel.LongToInt();
            var outsize3 = indices3.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, outsize1, outsize2, outsize3) || PreferGPUOperation())
            {
                if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem && indices3.IsSequenceInCPUMem)
                    return GetSliceBySequence(indices1, indices2, indices3);

                string functionName = String.Format("cube_slice_get_{2}{0}_{1}", "cscalar", indices1.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this), CuPin.Get(indices1), CuPin.Get(indices2), CuPin.Get(indices3)))
                {   
                    c = new CuComplexMatrix(elemType, outsize1, outsize2, outsize3);
                    command.Add(CuPin.Get(c, true));

                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(14);
                    command.SetParameter(0, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(1, ParamTypes.Int, dim1);
                    command.SetParameter(2, ParamTypes.Int, dim2);
                    command.SetParameter(3, ParamTypes.Int, dim3);
                    command.SetParameter(4, ParamTypes.IntPtr, c.deviceptr);
                    command.SetParameter(5, ParamTypes.Int, c.dim1);
                    command.SetParameter(6, ParamTypes.Int, c.dim2);
                    command.SetParameter(7, ParamTypes.Int, c.dim3);
                    command.SetParameter(8, ParamTypes.IntPtr, indices1.deviceptr);
                    command.SetParameter(9, ParamTypes.IntPtr, indices2.deviceptr);
                    command.SetParameter(10, ParamTypes.IntPtr, indices3.deviceptr);
                    command.SetParameter(11, ParamTypes.Int, outsize1);
                    command.SetParameter(12, ParamTypes.Int, outsize2);
                    command.SetParameter(13, ParamTypes.Int, outsize3);
                    CheckDimensionsAndLaunch(command, outsize1, outsize2, outsize3);
                }
            }
            else
            {
                var tmp = base.GetSlice(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), indices3.CompleteFakeSeq(), boundExt);
                c = new CuComplexMatrix(tmp.elemType, tmp.raw, outsize1, outsize2, outsize3);
            }

            return c;
        }

        // cube_slice_put_element
        public void PutSlice(CuMatrix indices, CuComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            // 1-D scatter: x must have exactly one element per index.
            if (numdims != 1)
                throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1)
                throw new InvalidOperationException("Index argument should be a 1-D vector!");
            if (indices.numel != x.numel)
                throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");

            int insize = indices.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, insize) || PreferGPUOperation())
            {
                if (indices.IsSequenceInCPUMem)
                {
                    PutSliceBySequence(x, indices);
                    return;
                }

                string functionName = String.Format("vector_slice_put_{2}{0}_{1}", "cscalar", indices.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                // This matrix is pinned as written, and x and the indices as inputs.
                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x), CuPin.Get(indices)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(6);
                    command.SetParameter(0, ParamTypes.IntPtr, x.deviceptr);
                    command.SetParameter(1, ParamTypes.Int, x.numel.LongToInt());
                    command.SetParameter(2, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(3, ParamTypes.Int, numel.LongToInt());
                    command.SetParameter(4, ParamTypes.IntPtr, indices.deviceptr);
                    command.SetParameter(5, ParamTypes.Int, insize);
                    CheckDimensionsAndLaunch(command, 1, insize, 1);
                }
            }
            else
                base.PutSlice(indices.CompleteFakeSeq(), x, boundExt);
        }

        public void PutSlice(CuMatrix indices1, CuMatrix indices2, CuComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 2)
                throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1)
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            // x must be either 2-D with dimensions equal to the two index lengths, or 1-D matching
            // one index while the other index has a single element. For example, index lengths 1
            // and 5 accept x of 5 elements.
            if ((x.numdims > 1 && (indices1.numel != x.dim1 || indices2.numel != x.dim2 || x.dim3 != 1)) || (x.numdims == 1 && ((indices1.numel != x.numel || indices2.numel != 1) && (indices2.numel != x.numel || indices1.numel != 1))))
                throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");

            int insize1 = indices1.numel.LongToInt();
            int insize2 = indices2.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, insize1, insize2) || PreferGPUOperation())
            {
                if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem)
                {
                    PutSliceBySequence(x, indices1, indices2);
                    return;
                }

                string functionName = String.Format("matrix_slice_put_{2}{0}_{1}", "cscalar", indices1.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x), CuPin.Get(indices1), CuPin.Get(indices2)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(10);
                    command.SetParameter(0, ParamTypes.IntPtr, x.deviceptr);
                    command.SetParameter(1, ParamTypes.Int, x.dim1);
                    command.SetParameter(2, ParamTypes.Int, x.dim2);
                    command.SetParameter(3, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(4, ParamTypes.Int, dim1);
                    command.SetParameter(5, ParamTypes.Int, dim2);
                    command.SetParameter(6, ParamTypes.IntPtr, indices1.deviceptr);
                    command.SetParameter(7, ParamTypes.IntPtr, indices2.deviceptr);
                    command.SetParameter(8, ParamTypes.Int, insize1);
                    command.SetParameter(9, ParamTypes.Int, insize2);
                    CheckDimensionsAndLaunch(command, insize1, insize2, 1);
                }
            }
            else
                base.PutSlice(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), x, boundExt);
        }

        public void PutSlice(CuMatrix indices1, CuMatrix indices2, CuMatrix indices3, CuComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 3)
                throw new InvalidOperationException("This operation is only allowed for 3-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1)
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            // When the lengths do not match x's three dimensions directly, a 2-D x must match two
            // indices with the third a singleton, and a 1-D x must match one index with the other
            // two singletons; a 3-D x is rejected.
            if (indices1.numel != x.dim1 || indices2.numel != x.dim2 || indices3.numel != x.dim3)
                if (x.numdims == 3 || (x.numdims == 2 && ((indices1.numel != x.dim1 || indices2.numel != x.dim2 || indices3.numel != 1) && (indices2.numel != x.dim1 || indices3.numel != x.dim2 || indices1.numel != 1) && (indices1.numel != x.dim1 || indices3.numel != x.dim2 || indices2.numel != 1))) || (x.numdims == 1 && ((indices1.numel != x.numel || indices2.numel != 1 || indices3.numel != 1) && (indices2.numel != x.numel || indices1.numel != 1 || indices3.numel != 1) && (indices3.numel != x.numel || indices2.numel != 1 || indices1.numel != 1))))
                    throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");

            int insize1 = indices1.numel.LongToInt();
            int insize2 = indices2.numel.LongToInt();
            int insize3 = indices3.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, insize1, insize2, insize3) || PreferGPUOperation())
            {
                if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem && indices3.IsSequenceInCPUMem)
                {
                    PutSliceBySequence(x, indices1, indices2, indices3);
                    return;
                }

                string functionName = String.Format("cube_slice_put_{2}{0}_{1}", "cscalar", indices1.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(x), CuPin.Get(indices1), CuPin.Get(indices2), CuPin.Get(indices3)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(14);
                    command.SetParameter(0, ParamTypes.IntPtr, x.deviceptr);
                    command.SetParameter(1, ParamTypes.Int, x.dim1);
                    command.SetParameter(2, ParamTypes.Int, x.dim2);
                    command.SetParameter(3, ParamTypes.Int, x.dim3);
                    command.SetParameter(4, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(5, ParamTypes.Int, dim1);
                    command.SetParameter(6, ParamTypes.Int, dim2);
                    command.SetParameter(7, ParamTypes.Int, dim3);
                    command.SetParameter(8, ParamTypes.IntPtr, indices1.deviceptr);
                    command.SetParameter(9, ParamTypes.IntPtr, indices2.deviceptr);
                    command.SetParameter(10, ParamTypes.IntPtr, indices3.deviceptr);
                    command.SetParameter(11, ParamTypes.Int, insize1);
                    command.SetParameter(12, ParamTypes.Int, insize2);
                    command.SetParameter(13, ParamTypes.Int, insize3);
                    CheckDimensionsAndLaunch(command, insize1, insize2, insize3);
                }
            }
            else
                base.PutSlice(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), indices3.CompleteFakeSeq(), x, boundExt);
        }

        /// <summary>
        /// 1-D constant fill at the listed indices, or the sequence kernel when the index is a
        /// sequence held in CPU memory.
        /// </summary>
        public void PutSliceConstant(CuMatrix indices, Complex x, BoundaryExtensionModes boundExt)
        {
            if (numdims != 1)
                throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1)
                throw new InvalidOperationException("Index argument should be a 1-D vector!");

            int insize = indices.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, insize) || PreferGPUOperation())
            {
                if (indices.IsSequenceInCPUMem)
                {
                    PutSliceConstBySequence(x, indices);
                    return;
                }

                string functionName = String.Format("vector_slice_put_const_{2}{0}_{1}", "cscalar", indices.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(indices)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(5);
                    command.SetParameter(0, ParamTypes.Complex, x);
                    command.SetParameter(1, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(2, ParamTypes.Int, numel.LongToInt());
                    command.SetParameter(3, ParamTypes.IntPtr, indices.deviceptr);
                    command.SetParameter(4, ParamTypes.Int, insize);
                    CheckDimensionsAndLaunch(command, 1, insize, 1);
                }
            }
            else
                base.PutSliceConstant(indices.CompleteFakeSeq(), x, boundExt);
        }

        /// <summary>
        /// 2-D constant fill: the value, the target with its two dimensions, and the two index
        /// pointers with their lengths make up eight parameters.
        /// </summary>
        public void PutSliceConstant(CuMatrix indices1, CuMatrix indices2, Complex x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 2)
                throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1)
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            int insize1 = indices1.numel.LongToInt();
            int insize2 = indices2.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, insize1, insize2) || PreferGPUOperation())
            {
                if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem)
                {
                    PutSliceConstBySequence(x, indices1, indices2);
                    return;
                }

                string functionName = String.Format("matrix_slice_put_const_{2}{0}_{1}", "cscalar", indices1.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(indices1), CuPin.Get(indices2)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(8);
                    command.SetParameter(0, ParamTypes.Complex, x);
                    command.SetParameter(1, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(2, ParamTypes.Int, dim1);
                    command.SetParameter(3, ParamTypes.Int, dim2);
                    command.SetParameter(4, ParamTypes.IntPtr, indices1.deviceptr);
                    command.SetParameter(5, ParamTypes.IntPtr, indices2.deviceptr);
                    command.SetParameter(6, ParamTypes.Int, insize1);
                    command.SetParameter(7, ParamTypes.Int, insize2);
                    CheckDimensionsAndLaunch(command, insize1, insize2, 1);
                }
            }
            else
                base.PutSliceConstant(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), x, boundExt);
        }

        /// <summary>
        /// 3-D constant fill with eleven parameters, launched over the three index lengths.
        /// </summary>
        public void PutSliceConstant(CuMatrix indices1, CuMatrix indices2, CuMatrix indices3, Complex x, BoundaryExtensionModes boundExt)
        {
            if (numdims > 3)
                throw new InvalidOperationException("This operation is only allowed for 3-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1)
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            int insize1 = indices1.numel.LongToInt();
            int insize2 = indices2.numel.LongToInt();
            int insize3 = indices3.numel.LongToInt();

            if (AllocInDeviceMem(ElemSize, insize1, insize2, insize3) || PreferGPUOperation())
            {
                if (indices1.IsSequenceInCPUMem && indices2.IsSequenceInCPUMem && indices3.IsSequenceInCPUMem)
                {
                    PutSliceConstBySequence(x, indices1, indices2, indices3);
                    return;
                }

                string functionName = String.Format("cube_slice_put_const_{2}{0}_{1}", "cscalar", indices1.ElemTypeString, (boundExt == BoundaryExtensionModes.Zero) ? "zeroext_" : String.Empty);

                using (var command = CuMgr.CreateCommand(CuPin.Get(this, true), CuPin.Get(indices1), CuPin.Get(indices2), CuPin.Get(indices3)))
                {
                    command.functionInfo = CuMgr.GetCoreLibFunction(functionName);
                    command.SetNumParameters(11);
                    command.SetParameter(0, ParamTypes.Complex, x);
                    command.SetParameter(1, ParamTypes.IntPtr, deviceptr);
                    command.SetParameter(2, ParamTypes.Int, dim1);
                    command.SetParameter(3, ParamTypes.Int, dim2);
                    command.SetParameter(4, ParamTypes.Int, dim3);
                    command.SetParameter(5, ParamTypes.IntPtr, indices1.deviceptr);
                    command.SetParameter(6, ParamTypes.IntPtr, indices2.deviceptr);
                    command.SetParameter(7, ParamTypes.IntPtr, indices3.deviceptr);
                    command.SetParameter(8, ParamTypes.Int, insize1);
                    command.SetParameter(9, ParamTypes.Int, insize2);
                    command.SetParameter(10, ParamTypes.Int, insize3);
                    CheckDimensionsAndLaunch(command, insize1, insize2, insize3);
                }
            }
            else
                base.PutSliceConstant(indices1.CompleteFakeSeq(), indices2.CompleteFakeSeq(), indices3.CompleteFakeSeq(), x, boundExt);
        }
        #endregion
    }
}
