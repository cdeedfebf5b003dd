using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;

using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Computations.Runtime;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quasar.Computations.CUDA
{
    /// <summary>
    /// A CUDA memory manager.
    /// Allocator supports several memory types allocation - device memory,
    /// pinned host memory, unified memory, regular (non-pinned) host memory.
    /// </summary>
    [DebuggerDisplay("{name} memory allocator")]
    public sealed class CuMemoryMgr : IDisposable
    {
        /// <summary>
        /// Unified address for GPU/device and CPU/host memory. There are multiple
        /// different implicit conversion type castings for this type.
        /// </summary>
        public struct UnifiedPtr
        {
            /// <summary>
            /// Stores the unified address in a common address space
            /// for host and device memory operations
            /// </summary>
            public ulong value;

            /// <summary>
            /// Initializes a new instance of the UnifiedPtr
            /// struct by converting from a device pointer
            /// </summary>
            /// <param name="devicePtr"></param>
            public UnifiedPtr(CUdeviceptr devicePtr)
            {
                value = (ulong)devicePtr;
            }

            /// <summary>
            /// Initializes a new instance of the UnifiedPtr
            /// struct by converting from a host pointer
            /// </summary>
            /// <param name="hostPtr"></param>
            public UnifiedPtr(UIntPtr hostPtr)
            {
                value = hostPtr.ToUInt64();
            }

            /// <summary>
            /// Initializes a new instance of the UnifiedPtr
            /// struct by converting from an IntPtr
            /// </summary>
            /// <param name="hostPtr"></param>
            public UnifiedPtr(IntPtr hostPtr)
            {
                #pragma warning disable
                value = (ulong)hostPtr.ToInt64();
                #pragma warning restore
            }

            /// <summary>
            /// True if the pointer is null
            /// </summary>
            public bool IsNull
            {
                get { return value == 0; }
            }

            public override int GetHashCode()
            {
                // Uses only the low 31 bits of the address, so the hash is never negative.
                return (int)((long)value & 0x7fffffff);
            }

            public override bool Equals(object obj)
            {
                // Casting an object that is not a UnifiedPtr throws InvalidCastException; a null
                // argument throws as well.
                return ((UnifiedPtr)obj).value == this.value;
            }

            /// <summary>
            /// Casts the unified pointer to a U type pointer (UIntPtr)
            /// </summary>
            /// <param name="a">unified pointer</param>
            /// <returns>Host pointer (UIntPtr)</returns>
            public static implicit operator UIntPtr(UnifiedPtr a)
            {
                return new UIntPtr(a.value);
            }

            /// <summary>
            /// Casts the unified pointer to its a ulong value
            /// </summary>
            /// <param name="a">unified pointer</param>
            /// <returns>Host pointer (ulong)</returns>
            public static implicit operator ulong(UnifiedPtr a)
            {
                return a.value;
            }

            /// <summary>
            /// Casts the unified pointer to a host memory pointer (System.IntPtr)
            /// </summary>
            /// <param name="a">unified pointer</param>
            /// <returns>Host pointer (System.IntPtr)</returns>
            public static implicit operator IntPtr(UnifiedPtr a)
            {
                return new IntPtr((long)a.value);
            }

            /// <summary>
            /// Casts the unified pointer to a device pointer
            /// </summary>
            /// <param name="a">unified pointer</param>
            /// <returns>CUDA-type device pointer</returns>
            public static implicit operator CUdeviceptr(UnifiedPtr a)
            {
                return (CUdeviceptr)a.value;
            }

            /// <summary>
            /// Casts the device pointer value to a unified memory pointer
            /// </summary>
            /// <param name="a">CUDA-type device pointer</param>
            /// <returns>Unified pointer</returns>
            public static implicit operator UnifiedPtr(CUdeviceptr a)
            {
                return new UnifiedPtr(a);
            }

            /// <summary>
            /// Casts the host memory pointer (UIntPtr) into a unified pointer
            /// </summary>
            /// <param name="a">Host pointer (UnsignedInt)</param>
            /// <returns>Unified pointer</returns>
            public static implicit operator UnifiedPtr(UIntPtr a)
            {
                return new UnifiedPtr(a);
            }

            /// <summary>
            /// Casts the host memory pointer (IntPtr) into a unified pointer
            /// </summary>
            /// <param name="a">Host pointer</param>
            /// <returns>Unified pointer</returns>
            public static implicit operator UnifiedPtr(IntPtr a)
            {
                return new UnifiedPtr(a);
            }

            /// <summary>
            /// Offsets the unified pointer by a specified value
            /// </summary>
            /// <param name="p">Unified pointer</param>
            /// <param name="offset">Offset</param>
            /// <returns></returns>
            public static UnifiedPtr operator +(UnifiedPtr p, long offset)
            {
                // A negative offset wraps through unsigned arithmetic and moves the pointer back
                // by that amount.
                return new UnifiedPtr
                {
                    value = p.value + (ulong)offset
                };
            }
        }

        /// <summary>
        /// One contiguous memory reservation, obtained from CUDA or the system allocator and split
        /// into blocks.
        /// </summary>
        public class Chunk
        {
            public UnifiedPtr devicePtr;
            public long size;
        }

        /// <summary>
        /// A range inside a chunk. previous and next link neighbouring blocks in address order.
        /// node is the list entry in a free-size list or in the MRU list.
        /// </summary>
        public class Block
        {
            public UnifiedPtr start;
            public long size;
            public Block previous;
            public Block next;

            public Chunk chunk;
            public LinkedListNode<Block> node;

            public bool in_use;

            public AllocationFlags flags;
            public IPinnableObject owner;

            public override string ToString()
            {
                return String.Format("{0}, len={1}, inuse={2}", start.ToString(), size.ToString("X"), in_use);
            }
        }

        /// <summary>
        /// Specifies the various additional flags when allocating memory
        /// </summary>
        [Flags]
        public enum AllocationFlags : int
        {
            /// <summary>
            /// No special flags set
            /// </summary>
            None = 0,
            /// <summary>
            /// Pins the memory block, so that it is never released to gather free memory
            /// </summary>
            Pinned = 1,
        }

        public enum AllocatorTypes
        {
            /// <summary>
            /// Default, device memory
            /// </summary>
            Default = 0,
            /// <summary>
            /// CUDA kernel-pinned memory
            /// </summary>
            CUDAPinnedMemory = 1,
            /// <summary>
            /// Unified memory
            /// </summary>
            UnifiedMemory = 2,
            /// <summary>
            /// System (nonpaged, non-pinned) memory
            /// </summary>
            SystemMemory = 3,
        }

        public GASS.CUDA.CUDA cuda;

        /// <summary>
        /// Block data structure
        /// </summary>
        private sealed class BlockList : LinkedList<Block>
        {
            /// <summary>
            /// The smallest chunk size among blocks in this list. The fragmentation figure divides
            /// by it.
            /// </summary>
            public long minChunkSize = long.MaxValue;

            public void UpdateMinChunkSize()
            {
                minChunkSize = this.Min(p => p.chunk.size);
            }
        }

        /// <summary>
        /// Name of the memory manager ("dev"/"pinned_host"/"sys"/"unified")
        /// </summary>
        readonly string name;

        /// <summary>
        /// Default chunk size for device memory (reserved memory is split into chunks)
        /// </summary>
        public readonly long DEFAULT_CHUNK_SIZE = 32 * 1024 * 1024;

        /// <summary>
        /// Represents the size of the anticipated chunk size in bytes that is to be allocated
        /// </summary>
        long nextChunkSize;

        /// <summary>
        /// Reserved system memory needed for launching CUDA kernels. Allocator will never use this amount of memory during allocations.
        /// </summary>
        public readonly long RESERVED_SYSTEM_MEMORY = 300 * 1024 * 1024;

        /// <summary>
        /// Keeps track of memory fragmentation
        /// </summary>
        long fragmentationBytes;

        /// <summary>
        /// Default chunk size for pinned memory (reserved pinned host memory is split into chunks,
        /// enumeration variable)
        /// </summary>
        public const long PINNED_CHUNK_SIZE = 1048576L;
        public const long BLOCK_SIZE = 64;
        readonly GPUMemoryModel memoryModel = GPUMemoryModel.MediumFootprint;

        /// <summary>
        /// Free blocks grouped by exact size. Keys stay sorted so the smallest block that fits can
        /// be found by binary search.
        /// </summary>
        SortedList<long, BlockList> blocks = new SortedList<long, BlockList>();
        /// <summary>
        /// In-use blocks keyed by start address. Only blocks handed out by Allocate appear here.
        /// </summary>
        Dictionary<UnifiedPtr, Block> useList = new Dictionary<UnifiedPtr, Block>();
        BlockList mruList = new BlockList();
        List<Chunk> chunks = new List<Chunk>();

        long memInUse;
        long memAllocated;
        double memFragmentation;
        long largestBlockSize;
        readonly AllocatorTypes allocatorType;

        const int CACHE_ALIGN = 16;

        public CuMemoryMgr(GASS.CUDA.CUDA cuda, AllocatorTypes allocatorType, GPUMemoryModel memoryModel, int reservedGPUMemMB)
        {
            this.cuda = cuda;
            this.allocatorType = allocatorType;
            this.memoryModel = memoryModel;

            switch (memoryModel)
            {
                case GPUMemoryModel.SmallFootprint:
                    DEFAULT_CHUNK_SIZE = 16 * 1024 * 1024;
                    RESERVED_SYSTEM_MEMORY = reservedGPUMemMB * 1024L * 1024L;
                    break;
                case GPUMemoryModel.MediumFootprint:
                    DEFAULT_CHUNK_SIZE = 64 * 1024 * 1024;
                    RESERVED_SYSTEM_MEMORY = reservedGPUMemMB * 1024L * 1024L;
                    break;
                case GPUMemoryModel.LargeFootprint:
                    RESERVED_SYSTEM_MEMORY = reservedGPUMemMB * 1024L * 1024L;
                    // LargeFootprint makes the first chunk take all device memory that is
                    // currently free, minus the reserve.
                    DEFAULT_CHUNK_SIZE = ((long)cuda.FreeMemory) - RESERVED_SYSTEM_MEMORY;
                    break;
            }

            switch (allocatorType)
            {
                case AllocatorTypes.Default:
                    name = "dev";
                    break;
                case AllocatorTypes.CUDAPinnedMemory:
                    name = "pinned_host";
                    break;
                case AllocatorTypes.SystemMemory:
                    name = "sys";
                    break;
                case AllocatorTypes.UnifiedMemory:
                    name = "unified";
                    break;
            }

            // Only device memory starts from the footprint-based chunk size. Pinned, unified and
            // system memory start at PINNED_CHUNK_SIZE.
            nextChunkSize = (int)allocatorType == (int)AllocatorTypes.Default ? DEFAULT_CHUNK_SIZE : PINNED_CHUNK_SIZE;
            AllocateOneChunk(nextChunkSize);
            // The first chunk is already allocated, so the planned size for the next chunk grows
            // right away.
            ExtendChunkSize(ref nextChunkSize);
        }

        /// <summary>
        /// Growth factor per footprint: Small ×1.5, Medium and Large ×2. Example: 16 MB becomes 24
        /// MB, 64 MB becomes 128 MB.
        /// </summary>
        private void ExtendChunkSize(ref long nextChunkSize)
        {
            switch (memoryModel)
            {
                case GPUMemoryModel.SmallFootprint:
                    nextChunkSize = (nextChunkSize * 3) / 2;
                    break;
                case GPUMemoryModel.MediumFootprint:
                    nextChunkSize = nextChunkSize * 2;
                    break;
                case GPUMemoryModel.LargeFootprint:
                    nextChunkSize = nextChunkSize * 2;
                    break;
            }
            
        }

        /// <summary>
        /// The allocator type used by this instance of the memory manager (Default: device memory,
        /// CUDAPinnedMemory: pinned (page-locked) system memory, UnifiedMemory: unified memory,
        /// SystemMemory: unpinned system memory)
        /// </summary>
        public AllocatorTypes AllocatorType
        {
            get { return this.allocatorType; }
        }

        /// <summary>
        /// The name of the memory allocator
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Return the current amount of memory that's in use by the running program
        /// </summary>
        /// <returns></returns>
        public long GetCurMemoryUsage()
        {
            return memInUse;
        }

        /// <summary>
        /// Return the current amount of memory that's allocated for the running program
        /// </summary>
        /// <returns></returns>
        public long GetCurMemoryAllocated()
        {
            return memAllocated;
        }

        public double GetMemFragmentation()
        {
            return memFragmentation;
        }

        private BlockList GetBlocksOfSize(long size)
        {
            BlockList list;
            if (!blocks.TryGetValue(size, out list))
            {
                list = new BlockList();
                blocks[size] = list;
                if (largestBlockSize < size) largestBlockSize = size;
            }
            return list;
        }

        /// <summary>
        ///  Binary search for the nearest values
        /// </summary>
        /// <param name="sortedList">sorted list</param>
        /// <param name="value">value to be located</param>
        /// <param name="nearestLeft">Index - nearest to the left</param>
        /// <param name="nearestRight">Index - nearest to the right</param>
        static void FindNearest(IList<long> sortedList, long value, out int nearestLeft, out int nearestRight)
        {
            var right = sortedList.Count - 1;
            var left = 0;
            int leftBound = left;
            int rightBound = right;

            // set left by default to smallest
            nearestLeft = left;
            nearestRight = right;

            while (rightBound >= leftBound)
            {
                int mid = leftBound + (rightBound - leftBound) / 2;
                
                long elem = sortedList[mid];
                if (value < elem)
                {
                    // if we are at an element larger than the key,
                    // make mid the closest right index so far
                    nearestRight = mid;
                    rightBound = mid - 1;
                } else
                if (value > elem)
                {
                    // if we are at an element smaller than the key,
                    // make mid the closest left index so far
                    nearestLeft = mid;
                    leftBound = mid + 1;
                } else
                {
                    // MATCH! both pointers are the same
                    nearestLeft = mid;
                    nearestRight = mid;
                    break;
                }
            }

            // No key is at or below the value, so nearestLeft is -1 and nearestRight is the first
            // index. On an empty list rightBound starts at -1 and this branch is taken too.
            if (rightBound < 0)
            {
                nearestLeft = -1;
                nearestRight = left;
            }
            else if (leftBound > right)
            {
                nearestLeft = right;
                nearestRight = -1;
            }
        }

        /// <summary>
        /// Returns the smallest free-block size at least as large as the request, or null when no
        /// free block is big enough or the free list is empty.
        /// </summary>
        private long? GetClosestSize(long size)
        {
            int left, right;
            FindNearest(blocks.Keys, size, out left, out right);

            if (blocks.Count == 0)
                return null;
            if (right < 0)
                return null;

            return blocks.Keys[right];
        }

        private bool TryAllocateOneChunk(long size)
        {
            try
            {
                this.AllocateOneChunk(size);
            } catch (GASS.CUDA.CUDAException ex)
            {
                // Only out-of-memory reports false. Any other CUDA error is thrown on.
                if (ex.CUDAError == GASS.CUDA.CUResult.ErrorOutOfMemory)
                    return false;
                throw;
            }
            return true;
        }

        // True if it's OK to map GPU memory to CUDA's "pinned" host memory
        // buffer, whenever we do GPU<->Host transfers (using Async DMA)
        public bool UseMappedPinnedHostMem { get; set; }

        private void AllocateOneChunk(long size)
        {
            // Create chunk
            Chunk chunk = new Chunk();

            CUdeviceptr tDevicePtr = new CUdeviceptr();

            switch (allocatorType)
            {
                case AllocatorTypes.Default:
                    {
                        chunk.devicePtr = cuda.Allocate((SizeT)size);
                    }
                    break;
                case AllocatorTypes.CUDAPinnedMemory:
                    {
                        int hostAllocFlags = 0; 

                        if (!UseMappedPinnedHostMem) hostAllocFlags = 0; // no flags
                        else hostAllocFlags = 2; // CU_MEMHOSTALLOC_DEVICEMAP

                        chunk.devicePtr = cuda.HostAllocate((SizeT)size, (uint)hostAllocFlags);
                    }
                    break;
                case AllocatorTypes.UnifiedMemory:
                    {
                        cudaError res = CUDARuntime.cudaMallocManaged(ref tDevicePtr, (SizeT)size, cudaMallocManagedFlags.Global);
                        if (res != cudaError.Success)
                            throw new CUDAException(res);
                        chunk.devicePtr = tDevicePtr;
                    }
                    break;
                case AllocatorTypes.SystemMemory:
                    {
                        IntPtr buffer = Marshal.AllocHGlobal(new IntPtr(size + CACHE_ALIGN));
                        // The offset is always between 1 and CACHE_ALIGN, never 0, so at least one
                        // byte sits in front of the aligned start to hold it. Example: buffer
                        // ending in 0x...08 gives offset 8; one ending in 0x...00 gives offset 16.
                        // The extra CACHE_ALIGN bytes requested cover this shift.
                        int offset = CACHE_ALIGN - (int)(buffer.ToInt64() & (CACHE_ALIGN - 1)); // next aligned position
                        buffer = new IntPtr(buffer.ToInt64() + offset);
                        // The byte just before the aligned start stores the shift, so FreeChunk
                        // can recover the address AllocHGlobal returned.
                        Marshal.WriteByte(new IntPtr(buffer.ToInt64() - 1), (byte)offset);
                        chunk.devicePtr = buffer;
                    }
                    break;
            }

            chunk.size = size;
            chunks.Add(chunk);

            // Create initial block
            Block block = new Block();
            block.start = chunk.devicePtr;
            block.size = size;
            block.chunk = chunk;

            // Store block
            AddBlock(block);

            // Add to the total amount of memory allocated
            memAllocated += size;
        }

        private void FreeChunk(Chunk chunk)
        {
            chunks.Remove(chunk);
            switch (allocatorType)
            {
                case AllocatorTypes.Default:
                case AllocatorTypes.UnifiedMemory:
                    cuda.Free((CUdeviceptr)chunk.devicePtr);
                    break;
                case AllocatorTypes.CUDAPinnedMemory:
                    cuda.FreeHost((IntPtr)chunk.devicePtr);
                    break;
                case AllocatorTypes.SystemMemory:
                    IntPtr ptr = chunk.devicePtr;
                    // Reads back the shift stored in front of the aligned start;
                    // Marshal.FreeHGlobal must receive the original unshifted address.
                    int offset = Marshal.ReadByte(new IntPtr(ptr.ToInt64() - 1));
                    ptr = new IntPtr(ptr.ToInt64() - offset);
                    Marshal.FreeHGlobal(ptr);
                    break;
            }

            memAllocated -= chunk.size;
        }

        /// <summary>
        /// Adds a free block to the internal data structure
        /// </summary>
        /// <param name="b"></param>
        private void AddBlock(Block b)
        {
            BlockList list = GetBlocksOfSize(b.size);
            b.node = list.AddFirst(b);
            list.minChunkSize = System.Math.Min(list.minChunkSize, b.chunk.size);
        }

        private void RemoveBlock(Block b)
        {
            // A free block's node belongs to its size's BlockList, so the block must be free and
            // registered; a node on mruList would fail this cast.
            BlockList list = (BlockList)b.node.List;
            list.Remove(b.node);
            b.node = null;
            // The empty size bucket is dropped so GetClosestSize never returns a size with no
            // blocks, and largestBlockSize moves to the new top key.
            if (list.Count == 0)
            {
                blocks.Remove(b.size);
                if (largestBlockSize == b.size)
                {
                    // Recalculate
                    largestBlockSize = (blocks.Count == 0) ? 0 : blocks.Keys[blocks.Count - 1];
                }
            }
            // The list's minimum chunk size is recomputed only when the removed block came from
            // the chunk that set the minimum.
            if (list.Count > 0 && b.chunk.size == list.minChunkSize)
            {
                list.UpdateMinChunkSize();
            }
        }

        /// <summary>
        /// The blocks of a chunk form a doubly linked list in address order. The two new blocks
        /// replace b in that list and b is removed from its free list. The left part is marked in
        /// use and registered under its start address.
        /// </summary>
        private void SplitBlock(Block b, long splitSize, out Block left, out Block right)
        {
            left = new Block();
            right = new Block();

            left.start = b.start;
            left.size = splitSize;
            left.previous = b.previous;
            left.next = right;
            left.in_use = true;
            left.chunk = b.chunk;

            right.start = b.start + splitSize;
            right.previous = left;
            right.size = b.size - splitSize;
            right.next = b.next;
            right.in_use = false;
            right.chunk = b.chunk;

            if (left.previous != null)
                left.previous.next = left;

            if (right.next != null)
                right.next.previous = right;

            this.RemoveBlock(b);
            this.AddBlock(right);

            useList[left.start] = left;
        }

        private static long AlignSize(long bytes)
        {
            long alignedBytes;

            // is the requested memory size smaller
            // that the minimum allocatable size? 
            if (bytes < BLOCK_SIZE)
            {
                alignedBytes = BLOCK_SIZE;
            } else
            {
                // Rounds up to a multiple of BLOCK_SIZE; -BLOCK_SIZE is a mask clearing the low 6
                // bits. Example: 100 becomes 128, 128 stays 128.
                alignedBytes = (bytes + BLOCK_SIZE - 1) & (-BLOCK_SIZE);
            }

            return alignedBytes;
        }

        /// <summary>
        /// Check if it is safe to allocate GPU memory of a given size right now
        /// or will the allocation cause an on-demand data shuffle in the device memory
        /// </summary>
        /// <param name="bytes">Number of bytes requested</param>
        public bool CanAllocate(long bytes)
        {
            long alignedBytes = AlignSize(bytes);

            // 1) do we have the requested the memory block available?
            var size = GetClosestSize(alignedBytes);
            if (size != null)
            {
                return true;
            }

            // 2) does the GPU still have unallocated memory budget
            GASS.Types.SizeT free = cuda.FreeMemory;
            // The reserve, or the recorded failed gap if it is larger, is kept back from the
            // device's free memory.
            if ((long)free - System.Math.Max(fragmentationBytes, this.RESERVED_SYSTEM_MEMORY) >= alignedBytes)
            {
                // the answer is: yes, we have plenty.. 
                // or better make sure that we at least have a chunk of a size that we want here
                if (this.CheckAllocateOneChunk(alignedBytes)) return true;
            }

            // 3) do we have some unpinned memory that we could potentially kick
            if (this.GatherSomeFreeMem(alignedBytes))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Allocates a block without an owner (such blocks are always pinned).
        /// </summary>
        public UnifiedPtr Allocate(long bytes, AllocationFlags flags = AllocationFlags.None)
        {
            return Allocate(bytes, flags, null);
        }

        /// <summary>
        /// Allocates memory of a specified size having this both host and GPU address spaces
        /// (the result is a unified host and GPU pointer, named UnifiedPtr).
        /// Blocks without an owner are always pinned.
        /// </summary>
        /// <param name="bytes">Number of bytes to allocate</param>
        /// <param name="flags">Allocation flags</param>
        /// <param name="owner">Owner of the memory block</param>
        /// <returns>A unified memory pointer to the allocated block.</returns>
        public UnifiedPtr Allocate(long bytes, AllocationFlags flags, IPinnableObject owner)
        {
            long alignedBytes = AlignSize(bytes);

            Block found = null;

            var size = GetClosestSize(alignedBytes);
            if (size == null)
            {
                if (!this.CheckAllocateOneChunk(alignedBytes))
                {
                    // out-of-memory:
                    CoreLibrary.StdOut.WriteLine("[Quasar CUDA Engine] - OUT OF MEMORY detected (request size {0:#,##0} bytes)!", bytes);
                    // check why it happened
                    this.MemFail(CoreLibrary.StdOut, alignedBytes);
                }
                size = GetClosestSize(alignedBytes);
            }
            // After the null branch either a chunk was added or MemFail threw, so size is expected
            // to hold a value here. The newest block of that size is taken, because AddBlock
            // inserts at the front.
            found = this.blocks[size.Value].First.Value;

            // if it is an exact match, take the whole block
            if (found.size == alignedBytes)
            {
                this.RemoveBlock(found);
                found.in_use = true;
                this.useList[found.start] = found;
            }
            else
            {
                // otherwise, split the node into two nodes
                Block left, right;
                // The left part keeps the start address and becomes the allocation; the remainder
                // goes back to the free lists.
                this.SplitBlock(found, alignedBytes, out left, out right);
                found = left;
            }

            // A block without an owner has nothing to call DisposeDeviceResources on, so it is
            // pinned and never put up for eviction.
            if (owner == null)
            {
                flags |= AllocationFlags.Pinned;
            }

            found.flags = flags;
            found.owner = owner;

            // Only unpinned blocks go on the MRU list. Block.node then points into mruList rather
            // than a free list, so node serves both roles depending on in_use.
            if ((flags & AllocationFlags.Pinned) == 0)
                found.node = this.mruList.AddFirst(found);

            // memInUse counts aligned bytes. Free must be given a byte count that rounds to the
            // same value, or the total drifts.
            this.memInUse += alignedBytes;

            return found.start;
        }

        bool CheckAllocateOneChunk(long effectiveBytes)
        {
            long origEffective = AlignSize(effectiveBytes);

            GASS.Types.SizeT free = this.cuda.FreeMemory;

            long origNextChunkSize = this.nextChunkSize;
            // nextChunkSize grows until it covers the request, and stays grown if the allocation
            // succeeds.
            while (effectiveBytes > nextChunkSize)
            {
                this.ExtendChunkSize(ref nextChunkSize);
            }

            if (effectiveBytes < nextChunkSize)
            {
                // Below the next chunk size, the chunk is raised to nextChunkSize, capped by what
                // the device has free beyond the reserve, and never below the request itself.
                effectiveBytes = System.Math.Max(effectiveBytes, System.Math.Min(AlignSize((long)free - RESERVED_SYSTEM_MEMORY), nextChunkSize));
            }

            // Once a chunk of the planned size is used, the following chunk is planned larger.
            if (effectiveBytes == nextChunkSize)
            {
                this.ExtendChunkSize(ref nextChunkSize);
            }

            if ((long)free - System.Math.Max(fragmentationBytes, this.RESERVED_SYSTEM_MEMORY) >= effectiveBytes)
            {
                // Halves the attempt on each out-of-memory failure but never goes below the
                // aligned request. Example: request 10 MB, attempt 64 MB, then 32 MB, then 16 MB,
                // then stop.
                for (; effectiveBytes >= origEffective; effectiveBytes /= 2)
                {
                    if (this.TryAllocateOneChunk(effectiveBytes))
                    {
                        return true;
                    }
                }

                // restore nextChunkSize value,
                // new failed allocation is to be reported
                this.nextChunkSize = origNextChunkSize;
                // Remembers the device-free bytes that could not serve this request. Later checks
                // subtract the larger of this value and the reserve.
                this.fragmentationBytes = (long)free - effectiveBytes;
            }

            // Eviction only releases owners' resources. The request counts as satisfied only if a
            // large enough free block then exists, which relies on those owners calling Free.
            return GatherSomeFreeMem(origEffective) && this.GetClosestSize(origEffective).HasValue;
        }

        /// <summary>
        /// Tries to free memory by releasing the device resources of the owners
        /// of unpinned memory blocks that surround a hole of sufficient size
        /// </summary>
        /// <param name="effectiveBytes">Number of bytes needed</param>
        /// <returns></returns>
        bool GatherSomeFreeMem(long effectiveBytes)
        {
            // make sure that all CUDA commands are executed
            CuCommand.WaitAll();
            
            // this one is the return value - 
            // - success if the free memory has been successfully looked up
            bool success = false;

            // pick up the least recently used memory blocks first
            int trials = 0;

            // occupied bytes of the hole grown around each candidate block
            long[] hole_size = new long[this.mruList.Count];
            Block hole_start = null, hole_final = null;
            int min_hole_id = -1;
            // mruList holds the most recent block at the front, so reversing it visits the least
            // recently used blocks first.
            foreach (Block block in this.mruList.Reverse())
            {
                // try growing the block by looking-up
                // for free or unpinned neighbouring blocks
                Block first, last;
                
                bool blockGrowth = CuMemoryMgr.BlockGrowing(block, out first, out last, out hole_size[trials], effectiveBytes);
                if (blockGrowth)
                {
                    // Among holes that are big enough, the one with the fewest occupied bytes
                    // wins, so the least data is evicted.
                    if (min_hole_id < 0 || hole_size[trials] < hole_size[min_hole_id])
                    {
                        min_hole_id = trials;
                        hole_start = first;
                        hole_final = last;
                    }
                }

                ++trials;
                // After 13 candidates the search stops as soon as one hole qualifies. Otherwise
                // every unpinned block is examined.
                if (trials > 12 && min_hole_id >= 0)
                    break;
            }

            if (hole_start != null)
            {
                long freedBytes = 0;
                int freedBlocks = 0;

                // Walks the hole in address order from first to last. Free and pinned blocks
                // inside it are skipped.
                for (Block b = hole_start; b != hole_final.next; b = b.next)
                {
                    if (!b.in_use) continue;
                    if ((b.flags & AllocationFlags.Pinned) > 0) continue;

                    // Free blocks have a null owner, and owners are expected to return the memory
                    // through Free.
                    b.owner.DisposeDeviceResources();
                    freedBytes += b.size;
                    ++freedBlocks;
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Grows a window of neighbours around the block until it spans minSize bytes, without
        /// crossing a pinned block or a chunk boundary. occupiedBytes counts only in-use bytes,
        /// which would need eviction. Returns whether the target was reached.
        /// </summary>
        private static bool BlockGrowing(Block block, out Block first, out Block last, out long occupiedBytes, long minSize)
        {
            long sz = block.size;

            List<Block> alt_b = new List<Block>();

            first = block;
            last = block;

            occupiedBytes = block.size;

            while (sz < minSize)
            {
                alt_b.Clear();

                // these are the skips to be evaluated
                if (first.previous != null)
                {
                    // A neighbour can join the hole if it is free or in use but unpinned.
                    if (!first.previous.in_use || (first.previous.flags & AllocationFlags.Pinned) == 0)
                    {
                        alt_b.Add(first.previous);
                    }
                }

                if (last.next != null)
                {
                    if (!last.next.in_use || (last.next.flags & AllocationFlags.Pinned) == 0)
                    {
                        alt_b.Add(last.next);
                    }
                }

                if (alt_b.Count == 0) break;

                // Pickup the best one!
                long bestScoreSoFar = 0;
                Block best = null;

                foreach (var x in alt_b)
                {
                    long bestScore = 0;

                    // A free neighbour scores four times its size, so free space beats evicting
                    // data of similar size. On a tie the later candidate, the next block, wins.
                    if (!x.in_use) bestScore += 4 * x.size;
                    else bestScore += x.size;

                    if (bestScore >= bestScoreSoFar)
                    {
                        best = x;
                        bestScoreSoFar = bestScore;
                    }
                }

                sz += best.size;
                occupiedBytes += best.in_use ? best.size : 0;
                if (best == first.previous)
                {
                    first = best;
                }
                else if (best == last.next)
                {
                    last = best;
                }
            }


            // has been the minimum size target reached?
            return sz >= minSize;
        }

        void MemFail(System.IO.TextWriter writer, long bytesRequested)
        {
            writer.WriteLine("Starting memory diagnostics subprogram...");
            List<Block> applicableBlocks = new List<Block>();

            // 1) Get some info about the fragmentation and whatnot
            foreach (var x in this.blocks.Values)
            {
                applicableBlocks.AddRange(x);
            }

            long totalPinnedBytes = useList.Values.Where(s => s.flags.HasFlag(AllocationFlags.Pinned)).Sum(s => s.size);

            var freeListBlocks = this.blocks.Count;
            var largestFreeBlockBytes = this.blocks.Count == 0 ? 0 : this.blocks.Last().Key;

            writer.WriteLine(String.Empty);
            writer.WriteLine("Amount of pinned memory: {0:#,##0} bytes", totalPinnedBytes);
            writer.WriteLine("Freelist size: {0} memory blocks", freeListBlocks);
            writer.WriteLine("    Largest free block: {0:#,##0} bytes, insufficient to hold request size of {1:#,##0} bytes", largestFreeBlockBytes, bytesRequested);
            writer.WriteLine(String.Empty);
            writer.WriteLine("Process total: {0:#,##0}, Inuse: {1:#,##0} bytes, Free: {2:#,##0} bytes; Device total: {3:#,##0}, device free: {4:#,##0}", this.memAllocated, this.memInUse, this.memAllocated - this.memInUse, (long)cuda.TotalMemory, (long)cuda.FreeMemory);
            for (int i = 0; i < chunks.Count; ++i)
            {
                var chunk = chunks[i];
                long freeBytesInThisChunk = applicableBlocks.Where(b => b.chunk == chunk).Sum(b => b.size);
                long pinnedBytesInThisChunk = useList.Values.Where(b => b.chunk == chunk && b.flags.HasFlag(AllocationFlags.Pinned)).Sum(b => b.size);
                // The percentage of this chunk's free bytes that lie outside its largest free
                // block; 0 when the chunk has no free bytes.
                double chunkFragmentationDegree = freeBytesInThisChunk == 0 ? 0 : 100 * (1 - ((double)applicableBlocks.Where(b => b.chunk == chunk).Max(b => b.size)) / freeBytesInThisChunk);

                writer.Write("Chunk {0} size {1:#,##0} bytes: ", i, chunk.size);
                writer.Write("Fragmentation: {0:0.0}%, pinned: {1:#,##0} bytes ({3:0.0}%), free: {2:#,##0} bytes ({4:0.0}%)", chunkFragmentationDegree, pinnedBytesInThisChunk, freeBytesInThisChunk, pinnedBytesInThisChunk * 100 / chunk.size, freeBytesInThisChunk * 100 / chunk.size);
                writer.WriteLine();
            }

            writer.WriteLine(String.Empty);
            writer.WriteLine("Info: CUDA memory failure arises when too many large memory blocks are used ");
            writer.WriteLine("simultaneously by the same kernel function, so that the runtime is unable to ");
            writer.WriteLine("move blocks back to the CPU memory. Please split the input data into blocks and ");
            writer.WriteLine("let the program process these blocks individually, to avoid the CUDA memory failure.");

            throw new ApplicationException("[Quasar CUDA Engine] - OUT OF MEMORY detected!");
        }

        /// <summary>
        /// Frees memory previously allocated with allocator's Allocate method.
        /// Pointers unknown to this allocator are passed on to the dynamic memory manager.
        /// </summary>
        /// <param name="ptr">Unified pointer to the allocated memory</param>
        /// <param name="bytes">Number of bytes</param>
        public void Free(UnifiedPtr ptr, long bytes)
        {
            long alignedBytes = AlignSize(bytes);

            Block block;
            // A pointer this allocator does not know is passed to the engine's dynamic memory
            // manager. If that manager does not know it either, an exception is thrown.
            if (!useList.TryGetValue(ptr, out block))
            {
                CuEngine engine = CuMgr.Engine;
                if (engine.IsDynamicMemoryPointer((CUdeviceptr)ptr))
                {
                    engine.dynamicMemoryMgr.Free(ptr);
                }
                else
                {
                    throw new ApplicationException("CuMemoryMgr.Free received a wrong memory pointer!");
                }

                return;
            }

            block.in_use = false;
            block.owner = null;

            // Pinned blocks were never on mruList, so only unpinned ones have a node there to
            // remove.
            if ((block.flags & AllocationFlags.Pinned) == 0)
            {
                mruList.Remove(block.node);
                block.node = null;
            }

            // The block is listed as free before merging, so each merge step can call RemoveBlock
            // on both sides in the same way.
            AddBlock(block);

            // Merges with free neighbours to the left. The surviving block is the left one, so its
            // start address, and the key it was registered under, changes.
            while (block.previous != null && !block.previous.in_use)
            {
                Block previous = block.previous;

                RemoveBlock(block);
                RemoveBlock(previous);

                // The merged size is the sum of both sizes. Example: free blocks of 64 and 128
                // bytes become one free block of 192 bytes in the same chunk.
                previous.size += block.size;
                previous.next = block.next;
                if (previous.next != null)
                    previous.next.previous = previous;

                AddBlock(previous);
                block = previous;
            }

            // Merges with free neighbours to the right. Neighbours never cross chunks, so merged
            // blocks stay inside one chunk.
            while (block.next != null && !block.next.in_use)
            {
                Block next = block.next;

                RemoveBlock(block);
                RemoveBlock(next);

                block.size += next.size;
                block.next = next.next;
                if (block.next != null)
                    // If there is another block on the other side of the block,
                    // then the previous should be updated
                    block.next.previous = block;

                AddBlock(block);
            }
            // The entry is removed under the original pointer, which still names the freed
            // allocation even after a left merge changed the block's start.
            useList.Remove(ptr);

            memInUse -= alignedBytes;

            // Fragmentation is 100 minus the largest free block as a percentage of the smallest
            // chunk holding a block of that size. Example: largest free 16 MB in a 64 MB chunk
            // gives 75%. It is recomputed only on Free.
            memFragmentation = (blocks.Count == 0) ? 0.0 : 100.0 - (100.0 * ((double)largestBlockSize / blocks[largestBlockSize].minChunkSize));
        }

        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            Block block;

            // Does the allocator already know this pointer?
            if (!this.useList.TryGetValue(ptr, out block))
            {
                if (!CuMgr.Engine.IsDynamicMemoryPointer((GASS.CUDA.Types.CUdeviceptr)ptr))
                    throw new ApplicationException("PinMemoryBlock received a wrong memory pointer!");
                else
                    return;
            }

            // Ownerless blocks are always pinned at allocation, so there is nothing to change.
            if (block.owner == null)
            {
                return;
            }

            if ((block.flags & AllocationFlags.Pinned) == 0)
            {
                block.flags |= AllocationFlags.Pinned;

                mruList.Remove(block.node);
                block.node = null;
            }
        }

        /// <summary>
        /// Tries to find a memory block associated with the unified memory pointer (as a handle for GPU),
        /// and unpins it, so that it can be released when memory is needed. If the memory block is found
        /// and was pinned, the function returns true; otherwise, the return value is false.
        /// </summary>
        /// <param name="ptr">Unified memory pointer</param>
        /// <returns>True on success, false otherwise</returns>
        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            Block block;

            // Does the allocator already know this pointer?
            if (!this.useList.TryGetValue(ptr, out block))
            {
                if (!CuMgr.Engine.IsDynamicMemoryPointer((GASS.CUDA.Types.CUdeviceptr)ptr))
                    throw new ApplicationException("UnpinMemoryBlock received a wrong memory pointer!");
                else
                    return false;
            }

            if (block.owner == null)
            {
                return false;
            }

            // Only a pinned block is moved to the front of mruList; unpinning an unpinned block
            // would add it twice.
            if (((int)block.flags & (int)AllocationFlags.Pinned) > 0)
            {
                // Unpin memory
                block.flags = block.flags & (~AllocationFlags.Pinned);
                block.node = mruList.AddFirst(block);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves an unpinned block to the front of mruList, so it is the last one chosen for
        /// eviction. Unknown and pinned pointers are ignored.
        /// </summary>
        public void Touch(UnifiedPtr ptr)
        {
            Block block;
            if (this.useList.TryGetValue(ptr, out block))
            {
                if ((block.flags & AllocationFlags.Pinned) == 0)
                {
                    mruList.Remove(block.node);
                    block.node = mruList.AddFirst(block);
                }
            }
        }

        /// <summary>
        /// Gets the size of an allocated memory block
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="size"></param>
        /// <returns>Returns false if the queried memory block was not found in the block list</returns>
        public bool TryGetSize(UnifiedPtr ptr, out long size)
        {
            size = 0;

            Block b;
            if (this.useList.TryGetValue(ptr, out b))
            {
                size = b.size;
            }
            else
            {
                return false;
            }
            return true;
        }

        public IPinnableObject GetOwner(UnifiedPtr devicePtr)
        {
            Block b;
            if (this.useList.TryGetValue(devicePtr, out b))
            {
                return b.owner;
            }
            else
            {
                return CuMgr.Engine.dynamicMemoryMgr.GetOwner((CUdeviceptr)devicePtr);
            }
        }

        public IntPtr GetChunkAddressForPointer(UnifiedPtr devicePtr)
        {
            Block b;
            if (this.useList.TryGetValue(devicePtr, out b))
            {
                return b.chunk.devicePtr;
            } else
            {
                throw new InvalidOperationException("Memory block has not been registered yet!");
            }
        }

        public void Dispose()
        {
            // Chunks are freed from the end, since FreeChunk removes each one from the list.
            for (int i = chunks.Count - 1; i >= 0; --i)
            {
                this.FreeChunk(chunks[i]);
            }
            chunks.Clear();
        }

        /// <summary>
        /// Check the validity of a the device pointer + data size:
        /// 1st check : if the pointer corresponds to a block allocated by the manager
        /// 2nd check : checks if the data [ptr, ptr+size] resides in the chunk
        ///             that holds the block.
        /// </summary>
        /// <param name="devicePtr"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool CheckPointer(CUdeviceptr devicePtr, long size)
        {
            Block block;
            if (this.useList.TryGetValue(devicePtr, out block))
            {
                var start = (ulong)devicePtr;
                // The range [ptr, ptr+size] must end within the chunk that holds the block; it is
                // not checked against the block's own size.
                var success = (start >= block.chunk.devicePtr.value && start + (ulong)size <= (block.chunk.devicePtr + block.chunk.size).value);
                return success;
            }
            return false;
        }
    }
}
