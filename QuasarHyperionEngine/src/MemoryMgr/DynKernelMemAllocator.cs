/*
 * Reserves a device-side heap for kernels that allocate memory while they run, and tracks that
 * heap from the host. DynKernelMemoryMgr fills in chunk, data and upper after construction. Free
 * only queues pointers; Sweep later marshals the queued pointers into a device buffer, launches
 * the "dynmem_swab" kernel on them and then empties the queue. GetTotalUsed launches the
 * "dynmem_totalused" kernel, which writes one 64-bit total into a device buffer that is copied
 * back into a pinned host block. RuntimeChecks combines that total with the queue length to print
 * a report.
 */
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.MemoryMgr
{
    /// <summary>
    /// Host allocation through IAllocator is not offered here: CanAllocate always answers Fail and
    /// Allocate throws NotSupportedException, so this allocator never hands out memory from the
    /// host side.
    /// </summary>
    public class DynKernelMemAllocator : IAllocator
    {
        /// <summary>
        /// Pointers released by the host that are waiting for the next Sweep; the list is cleared
        /// only after the sweep kernel has been launched.
        /// </summary>
        private readonly List<UnifiedPtr> freeList = new List<UnifiedPtr>();
        /// <summary>
        /// The device memory resource behind the heap, set by DynKernelMemoryMgr; Dispose releases
        /// it.
        /// </summary>
        public IMemChunk chunk;
        /// <summary>
        /// Start and end of the heap region; upper is data plus the region's byte size, as set by
        /// DynKernelMemoryMgr.Allocate.
        /// </summary>
        public UnifiedPtr data, upper;

        protected readonly IComputationDevice[] devices;

        public DynKernelMemAllocator(IComputationDevice device)
        {
            devices = new[] {device};
            // Takes the DeviceMemoryPool of the first memory manager on the device whose Pool is
            // Device; it stays null if there is none.
            DeviceMemoryPool = device.GetMemoryManagers().Where(mgr => mgr.Pool == MemoryPool.Device).Select(mgr => mgr.DeviceMemoryPool).FirstOrDefault();
        }

        public void Dispose()
        {
            Utils.DisposeSafe(ref chunk);
        }

        public MemoryPool Pool
        {
            get { return MemoryPool.Device; }
        }

        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            return CanAllocateResults.Fail;
        }

        public UnifiedPtr Allocate(MatrixElemTypeId elemType, System.Type elemRawType, int elemSize, int numChannels, int[] dims,
            AllocationFlags flags, IPinnableObject owner)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Memory is not released at once; the pointer waits in freeList until Sweep hands it to
        /// the device kernel.
        /// </summary>
        public void Free(UnifiedPtr ptr)
        {
            PrimaryDevice.UnifiedPointerToRaw(ptr);
            freeList.Add(ptr);
        }

        public IComputationDevice[] Devices
        {
            get { return devices; }
        }

        public IComputationDevice PrimaryDevice
        {
            get { return devices[0]; }
        }

        public int Id { get; set; }



        public DeviceMemoryPool DeviceMemoryPool { get; private set; }

        /// <summary>
        /// Returns the number of bytes in use as computed on the device. One launch of
        /// "dynmem_totalused" with 512-wide dimensions writes the result to a device buffer, which
        /// is copied into a pinned host block of one long and read back through that block's
        /// ManagedMemBlock array.
        /// </summary>
        public long GetTotalUsed()
        {
            long total = 0;
            var engine = ComputationEngine.Current;
            var totalSum = new Computations.FunctionDescriptor
            {
                name = "dynmem_totalused",
                inArgs = new Computations.ArgumentDecl[0],
                outArgs = new Computations.ArgumentDecl[0]
            };

            var device = PrimaryDevice;
            var kernel = engine.FindKernel(device, totalSum.name);
            var unit = device.Units.First();
            var kernelParams = device.CreateKernelLaunchParams(kernel, totalSum, unit);

            const int elemSize = sizeof (long);
            int numBytes = System.Runtime.InteropServices.Marshal.SizeOf(typeof(long));

            int ptrSize = System.IntPtr.Size;
            var mgr = device.GetMemoryManagers()[0];
            
            // The device result buffer and its pinned host copy are both freed in the finally
            // block, even when the launch or the copy throws.
            var ret = mgr.Allocate(MatrixElemTypeId.Double, typeof(System.IntPtr), ptrSize, 1, new[] {1}, AllocationFlags.Pinned, null);
            var retHost = engine.ManagedMemoryMgr.Allocate(MatrixElemTypeId.Int64, typeof (long), elemSize, 1, new[] {1},
                AllocationFlags.Pinned, null);

            const int BSIZE = 512;
            try
            {
                kernelParams.SetArg(0, ret);
                kernelParams.SetGridDims(1, BSIZE, 1);
                kernelParams.SetBlockDims(1, BSIZE, 1);
                using (var stream = new Command(engine, device))
                    stream.LaunchKernel(kernelParams);

                // Copies numBytes, the marshalled size of a long (8 bytes), from the device buffer
                // into the host block.
                device.CopyToHost(ret, retHost, numBytes, null);
                // This cast works only because retHost came from ManagedMemoryMgr, whose chunks
                // are ManagedMemBlock objects holding a long[] here.
                total = ((long[])((ManagedMemBlock)(retHost.chunk)).obj)[0];
            }
            finally
            {
                mgr.Free(ret);
                engine.ManagedMemoryMgr.Free(retHost);
            }
            return total;
        }

        /// <summary>
        /// Does nothing when no pointers are queued. Otherwise it marshals each queued pointer into
        /// a byte list in queue order, copies that list to a pinned device buffer, and passes the
        /// buffer and the pointer count to "dynmem_swab".
        /// </summary>
        public void Sweep(IExecutionStream stream)
        {
            if (freeList.Count == 0)
                return;

            var _ = GetTotalUsed();

            var device = PrimaryDevice;

            var engine = ComputationEngine.Current;
            var swp = new Computations.FunctionDescriptor {name = "dynmem_swab"};

            var kernel = engine.FindKernel(device, swp.name);
            var unit = device.Units.First();
            var kernelParams = device.CreateKernelLaunchParams(kernel, swp, unit);

            var mgr = device.GetMemoryManagers()[0];

            var freeListBytes = new List<byte>();
            foreach (var ptr in freeList)
            {
                // Each pointer is appended in the device's marshalled form, so the buffer holds
                // freeList.Count entries back to back.
                freeListBytes.AddRange(device.MarshalPointer(ptr));
            }

            var freeListMem = mgr.Allocate(MatrixElemTypeId.Double, typeof (byte), 1, 1, new[] { freeListBytes.Count }, AllocationFlags.Pinned, null);
            var freeListHost = engine.ManagedMemoryMgr.Wrap(freeListBytes.ToArray(), null);

            const int BSIZE = 512;
            try
            {
                device.CopyToDevice(freeListHost, engine.ManagedDevice, freeListMem, freeListBytes.Count, null);

                kernelParams.SetArg(0, freeListMem);
                kernelParams.SetArg(1, freeList.Count);
                // Rounds the count up to a multiple of BSIZE: 3 pointers give (3+511)&~511 = 512,
                // and 600 pointers give 1111&~511 = 1024.
                kernelParams.SetGridDims(1, (freeList.Count + BSIZE-1) & ~(BSIZE-1), 1);
                kernelParams.SetBlockDims(1, BSIZE, 1);
                using (var cmdStream = new Command(engine, device))
                    cmdStream.LaunchKernel(kernelParams);
                // The queue is cleared only after the launch succeeds. If anything above throws,
                // the pointers stay queued for the next Sweep, and the device buffer is still
                // freed.
                freeList.Clear();
            }
            finally
            {
                mgr.Free(freeListMem);
            }
        }

        /// <summary>
        /// Prints nothing when the queue is empty and the device total is zero. Otherwise it prints
        /// a header line with the device name, then one line for each nonzero figure.
        /// </summary>
        public void RuntimeChecks()
        {
            var total = GetTotalUsed();
            var device = PrimaryDevice;

            if (freeList.Count > 0 || total > 0)
                System.Console.WriteLine("{0}:", device.Name);
            if (freeList.Count > 0)
                System.Console.WriteLine("DynKernelMem for {0}: freelist_size={1}", device.Name, freeList.Count);
            if (total > 0)
                System.Console.WriteLine("DynKernelMem for {0}: in_use={1} bytes", device.Name, total);
        }
    }
}
