using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using GASS.CUDA;
using GASS.Types;
using GASS.CUDA.Types;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.MemoryMgr
{
    /// <summary>
    /// CUDA memory manager. The manager software-caches freed memory blocks to avoid the overhead
    /// of frequent memcpyAlloc and memcpyFree calls.
    /// </summary>
    public sealed class AutoMemoryMgr : IMemoryMgr
    {
        public readonly long DEFAULT_CHUNK_SIZE = 1024 * 1024 * 32;
        public readonly long RESERVED_SYSTEM_MEMORY = 1024 * 1024 * 64 * 3;
        public const long PINNED_CHUNK_SIZE = 1024 * 1024;          
        public const long BLOCK_SIZE = 64;

        private IComputationDevice[] devices;
        private MemoryPool memoryPool;
        private MemChunkSplitter splitter;
        private long nextChunkSize;
        private MemoryStats stats;
        private long fragmentationBytes;

        /// <summary>
        /// Objects temporarily allocated by our system
        /// </summary>
        public class Block
        {
            public UnifiedPtr start;

            /// <summary>
            /// Always a multiple of BLOCK_SIZE. previous and next chain the blocks of one chunk in
            /// address order, so adjacent free blocks can be merged.
            /// </summary>
            public long size;
            public Block previous;
            public Block next;
            public LinkedListNode<Block> node;
            public bool in_use;
            public AllocationFlags flags;
            public IPinnableObject owner;

            public IMemChunk chunk { get { return this.start.chunk; } }

            public override string ToString()
            {
                return string.Format("{0}, len={1}, inuse={2}", this.start.ToString(), this.size.ToString("X"), this.in_use);
            }

            public bool is_pinned
            {
                get
                {
                    // A block also counts as pinned when its owner's graph is pinned, even without
                    // the Pinned flag, so eviction skips it.
                    return (flags & AllocationFlags.Pinned) > 0 ||
                        (owner != null && owner.Graph != null && owner.Graph.IsPinned());
                }
            }
        }

        #region Sub-chunks

        /// <summary>
        /// Block lengths are non-negative whole numbers and are stored in this dictionary
        /// according to increasing length. We contain a list of nodes of unused blocks
        /// matching the key length.        
        /// </summary>
        private List<IMemChunk> chunks = new List<IMemChunk>();
        /// <summary>
        /// Free blocks grouped by exact size, with sizes in ascending order. A size key exists only
        /// while its list is non-empty, because RemoveBlock deletes the key when the list empties.
        /// Block.node points into one of these lists while the block is free.
        /// </summary>
        private SortedList<long, LinkedList<Block>> blocks = new SortedList<long, LinkedList<Block>>();
        /// <summary>
        /// Unpinned blocks that are in use, with the most recently used first. Block.node points
        /// into this list while the block is in use, so a block is never in both lists at once.
        /// </summary>
        private LinkedList<Block> mruList = new LinkedList<Block>();

        private LinkedList<Block> GetBlocksOfSize(long size)
        {
            LinkedList<Block> blocksSize;
            if (!this.blocks.TryGetValue(size, out blocksSize))
            {
                blocksSize = new LinkedList<Block>();
                this.blocks[size] = blocksSize;
            }
            return blocksSize;
        }

        /// <summary>
        /// Binary search over ascending keys that returns a pair of indices, the nearest key at or
        /// below the value and the nearest key above it, or the same index twice on an exact match.
        /// For keys {64, 256, 1024} and a value of 300 it returns {1, 2}. Either side is -1 when
        /// the value lies beyond that end of the list.
        /// </summary>
        private static int[] FindNearest<T>(IList<T> sortedList, T value)
        {
            var cmp = Comparer<T>.Default;
            int hi = sortedList.Count - 1; //lo and hi are indices in sortedList
            int lo = 0;
            int[] f = new[] { lo, hi };
            int[] c = new[] { lo, hi };

            while (f[1] >= f[0])
            {
                int mid = f[0] + (f[1] - f[0]) / 2;
                switch (cmp.Compare(value, sortedList[mid]))
                {
                    case -1:
                        c[1] = mid;
                        f[1] = mid - 1;
                        break;
                    case 1:
                        c[0] = mid;
                        f[0] = mid + 1;
                        break;
                    //exact match
                    case 0:
                        c = new[] { mid, mid };
                        return c;
                }
            }
            // Here every key is larger than the value, so no lower neighbour exists; for keys {64,
            // 256} and a value of 10 the result is {-1, 0}.
            if (f[1] < lo)
            {
                c = new[] { -1, lo };
            }
            else if (f[0] > hi)
            {
                c = new[] { hi, -1 };
            }
            return c;
        }

        /// <summary>
        /// Return the first block with the exact given size. If no such block exists, return
        /// the first block of the closest larger size. We try to achieve the best-fit policy. Return null if unsuccessful.
        /// </summary>
        private LinkedListNode<Block> GetClosestSize(long size)
        {
            LinkedList<Block> blk_ptrs;
            //have we allocated block of the exact requested size?
            if (this.blocks.TryGetValue(size, out blk_ptrs))
            {
                return blk_ptrs.First;
            }

            //get the closest key -- in the sorted blocks array
            int[] near = FindNearest<long>(this.blocks.Keys, size);

            //no blocks have been allocated yet
            if (this.blocks.Count == 0)
                return null;

            //There is no key that is larger than the requested size -- return null
            if (near[1] < 0)
                return null;

            // Best fit: takes the free list of the smallest size larger than the request, so the
            // leftover after a split is as small as it can be.
            return this.blocks.Values[near[1]].First;
        }

        #endregion

        #region Allocation and freeing of on chunks

        private void ExtendChunkSize(ref long nextChunkSize)
        {
            switch (this.memoryModel)
            {
                case GPUMemoryModel.SmallFootprint:
                    // Default grows chunks by half (16 MB becomes 24 MB); AdHoc and Adjustable
                    // double them.
                    nextChunkSize = nextChunkSize * 3 / 2;       //*3/2
                    break;
                case GPUMemoryModel.MediumFootprint:
                    nextChunkSize = nextChunkSize << 1;         //*2
                    break;
                case GPUMemoryModel.LargeFootprint:
                    nextChunkSize = nextChunkSize << 1;         //*2
                    break;
            }           
        }

        private long AllocateOneChunk(long size)
        {
            IMemChunk chunk = this.PrimaryDevice.AllocateMemoryResource(this.memoryPool, size, AllocateMemoryFlags.None);  
            this.chunks.Add(chunk);

            //allocate one entire chunk as the whole free available memory block
            Block block = new Block();
            block.start = new UnifiedPtr(this, chunk, 0, block);
            block.size = size;
            this.AddBlock(block);

            //stats
            this.stats.MemUsageAllocated += size;

            return size;
        }

        /// <summary>
        /// Returns false if the device ran out of memory.
        /// </summary>
        private bool TryAllocateOneChunk(long size)        
        {
            try
            {
                this.AllocateOneChunk(size);
            }
            catch (CUDAException cudaEx)
            {
                if (cudaEx.CUDAError == CUResult.ErrorOutOfMemory)
                {
                    return false;
                }
                throw;
            }
            return true;
        }

        /// <summary>
        /// Releases the given chunk without coalescing its blocks.
        /// Call this only when the manager is disposed.
        /// </summary>
        private void FreeChunk(IMemChunk chunk)
        {
            this.chunks.Remove(chunk);

            //stats
            this.stats.MemUsageAllocated -= chunk.SizeBytes;
            chunk.Dispose();
        }

        #endregion

        #region Allocation and freeing of sub-chunks

        private void AddBlock(Block b)
        {
            b.node = this.GetBlocksOfSize(b.size).AddFirst(b);
        }

        private void RemoveBlock(Block b)
        {
            LinkedList<Block> blocks = b.node.List;
            blocks.Remove(b.node);
            b.node = null;

            if (blocks.Count == 0)
            {
                this.blocks.Remove(b.size);
            }
        }

        /// <summary>
        /// Splits given memory block to a block that is held by the user (left) and a block
        /// that is freed, i.e., added to this.blocks (right). The split size must fit into the given block.
        /// </summary>
        private void SplitBlock(Block b, long splitSize, out Block left, out Block right)
        {
            left = new Block();
            right = new Block();
            left.start = b.start.Add(0, left);
            left.size = splitSize;
            left.previous = b.previous;
            left.next = right;
            left.in_use = true;

            right.start = b.start.Add(splitSize, right);
            right.previous = left;
            right.size = b.size - splitSize;
            right.next = b.next;
            right.in_use = false;

            if (left.previous != null)
                left.previous.next = left;

            if (right.next != null)
                right.next.previous = right;

            //the right side is free and replaces the original block in the free lists
            this.RemoveBlock(b);
            this.AddBlock(right);
        }


        #endregion

        #region "IMemoryMgr methods"

        private long AlignSize(long bytes)
        {
            long t;
            //align allocation to a multiple of BLOCK_SIZE
            if (bytes < AutoMemoryMgr.BLOCK_SIZE)
            {
                t = AutoMemoryMgr.BLOCK_SIZE;
            }
            else
            {
                // Rounds up to the next multiple of BLOCK_SIZE by adding 63 and clearing the low
                // six bits, which relies on BLOCK_SIZE being a power of two; 100 becomes 128 and
                // 128 stays 128.
                t = (bytes + BLOCK_SIZE - 1) & ~(BLOCK_SIZE-1);
            }
            return t;
        }

        public MemoryStats GetMemoryStats()
        {
            return this.stats;
        }

        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            long size = this.AlignSize(bytes);
            LinkedListNode<Block> block = this.GetClosestSize(size);
            if (block != null)
            { 
                return CanAllocateResults.Guaranteed;
            }
            else
            {
                long freeMemDevice = this.PrimaryDevice.EstimateAvailableMemory(this.memoryPool);

                if (freeMemDevice - Math.Max(this.fragmentationBytes, this.RESERVED_SYSTEM_MEMORY) >= size)
                {
                    return this.CheckAllocateOneChunk(size) ? CanAllocateResults.Guaranteed : CanAllocateResults.Likely;
                }
                else
                {
                    return this.GatherSomeFreeMem(size) ? CanAllocateResults.Guaranteed : CanAllocateResults.CannotGatherEnoughMem;
                }
            }            
        }


        public UnifiedPtr Allocate(MatrixElemTypeId elemType, Type elemRawType, int elemSize, int numChannels, int[] dims, AllocationFlags flags, IPinnableObject owner)
        {
            StopWatch watch = new StopWatch();
            watch.Start();

            long bytes = dims.Product() * elemSize;           

            //Re-align the bytes to be either the size of BLOCK_SIZE, 2*BLOCK_SIZE, 3*BLOCK_SIZE or n*BLOCK_SIZE.
            long size = this.AlignSize(bytes);

            LinkedListNode<Block> block = this.GetClosestSize(size);
            if (block == null)
            {
                if (!this.CheckAllocateOneChunk(size))
                {
                    CoreLibrary.StdOut.WriteLine("[Quasar {0}] - OUT OF MEMORY detected (request size {1:#,##0} bytes, {2:#,##0} free)!",
                        this.PrimaryDevice.Name, size, this.PrimaryDevice.EstimateAvailableMemory(memoryPool));
                    this.MemFail(CoreLibrary.StdOut, size);
                }
                // CheckAllocateOneChunk either returned true after creating or gathering a large
                // enough block, or MemFail threw, so the block found here is not null.
                block = GetClosestSize(size);
            }

            // An exact fit takes the whole block; otherwise the block is split so the request uses
            // the low end and the rest stays free.
            Block b = block.Value;
            if (b.size == size)
            {
                this.RemoveBlock(b);
                b.in_use = true;
            }
            else
            {
                Block left, right;
                this.SplitBlock(b, size, out left, out right);
                b = left;
            }

            if (owner == null)
            {
                // Memory without an owner cannot be evicted, because eviction disposes the owner,
                // so it is always pinned.
                flags |= AllocationFlags.Pinned;
            }

            //fill the owner
            b.flags = flags;
            b.owner = owner;
            if ((flags & AllocationFlags.Pinned) == 0)
            {
                // Block.node is reused here. RemoveBlock or SplitBlock has already taken the block
                // off its free list, so the node now tracks its place in the MRU list.
                b.node = this.mruList.AddFirst(b);
            }

            watch.Stop();
            this.stats.MemAllocTime += watch.Ticks;
            this.stats.MemUsageCurrent += size;
            this.stats.MemUsageMax = Math.Max(this.stats.MemUsageCurrent, this.stats.MemUsageMax);

            if (this.splitter == null)
            {
                return b.start;
            }
            else
            {
                // With a splitter, the caller gets a sub-chunk view of the exact unaligned byte
                // count, but the Block still records the aligned size.
                return new UnifiedPtr(this, this.splitter(b.start, bytes), 0, b);
            }
        }

        private bool CheckAllocateOneChunk(long effectiveBytes)
        {
            long min = effectiveBytes;
            long camFree = this.PrimaryDevice.EstimateAvailableMemory(this.memoryPool);
            long savedNextChunkSize = this.nextChunkSize;
             
            // if not enough space and initial chunk is too small
            while (effectiveBytes > this.nextChunkSize)
            {
                this.ExtendChunkSize(ref this.nextChunkSize);
            }

            // if enough space
            if (effectiveBytes < this.nextChunkSize)
            {
                // Rounds the chunk up to nextChunkSize, but never beyond the device memory left
                // after the reserve, and never below the request itself.
                effectiveBytes = Math.Max(effectiveBytes, Math.Min(AlignSize(camFree - RESERVED_SYSTEM_MEMORY), this.nextChunkSize));
            }

            // extend chunk size for future allocations
            if (effectiveBytes == this.nextChunkSize)
            {
                this.ExtendChunkSize(ref this.nextChunkSize);
            }

            if (camFree - Math.Max(this.fragmentationBytes, RESERVED_SYSTEM_MEMORY) >= effectiveBytes)
            {
                //try allocating effectiveBytes. if impossible, retreat back to the smallest possible size
                for (; effectiveBytes >= min; effectiveBytes /= 2)
                {
                    if (this.TryAllocateOneChunk(effectiveBytes))
                    {
                        return true;
                    }
                }

                //restore initial chunk size
                this.nextChunkSize = savedNextChunkSize;

                //calculate how much memory has been lost due to device memory fragmentation
                this.fragmentationBytes = camFree - effectiveBytes;
            }

            //We wish to gather at least the requested number of bytes.
            bool lz = GatherSomeFreeMem(min);
            lz &= (GetClosestSize(min) != null);
            return lz;
        }

        /// <summary>
        /// Frees the device memory of the least recently used, unpinned blocks surrounding a region
        /// that can hold at least effectiveBytes. Returns true if such a region was found.
        /// </summary>
        private bool GatherSomeFreeMem(long effectiveBytes)
        {
            //wait for all calculation commands to complete, in order to release device memory where possible
            this.PrimaryDevice.DeviceContext.commandQueue.WaitAll();

            //traverse all nodes starting from the node containing the least recently used memory block
            bool success = false;
            int ctr = 0;
            // Holds one occupied-byte count per visited block so candidate regions can be
            // compared, and the region that evicts the least in-use data wins.
            long[] occupiedBytesArr = new long[this.mruList.Count];
            Block first = null, last = null;
            int minNdx = -1;
            foreach (Block block in this.mruList.Reverse())
            {
                if (block.is_pinned)
                    continue;
                
                Block first_, last_;
                if (this.BlockGrowing(block, out first_, out last_, out occupiedBytesArr[ctr], effectiveBytes))
                {
                    if (minNdx < 0 || occupiedBytesArr[ctr] < occupiedBytesArr[minNdx])
                    {
                        minNdx = ctr;
                        first = first_;
                        last = last_;
                    }
                }

                ctr++;
                // Scans from the least recently used end. Once at least one region is found, it
                // stops after about 13 visited blocks to keep the search bounded.
                if (ctr > 12 && minNdx >= 0)
                    break;
            }

            if (first != null)
            {
                //free all memory in blocks from first to last
                long occupiedBytes = 0;
                int freed = 0;
                DeviceMemoryPool dmPool = ComputationEngine.Current.GetDeviceMemoryPool(this.PrimaryDevice, this.memoryPool);
                for (Block mptr = first; mptr != last.next; mptr = mptr.next)
                {
                    if (!mptr.in_use)
                        continue;

                    // Only the owners' device resources are disposed here; those owners are
                    // expected to release their blocks through Free, which merges them into one
                    // free region.
                    mptr.owner.DisposeDeviceResources(dmPool);
                    occupiedBytes += mptr.size;
                    freed++;
                }
                success = true;
            }
            return success;
        }


        /// <summary>
        /// Attempt to create a "minSize" contiguous block of memory surrounding the block supplied as an argument,
        /// by extending it with neighbouring blocks that are free or not pinned. Returns false if unsuccessful.
        /// </summary>
        /// <param name="block">Block around which we try to gather a contiguous block of minSize capacity</param>
        /// <param name="first">First block comprising the gathered memory</param>
        /// <param name="last">Last block comprising the gathered memory</param>
        /// <param name="occupiedBytes">Number of actually occupied bytes (of the total gathered memory block)</param>
        /// <param name="minSize">Block size to be gathered</param>
        private bool BlockGrowing(Block block, out Block first, out Block last, out long occupiedBytes, long minSize)
        {
            //first, set the gathered size to the current block size
            long off = block.size;

            //candidate neighbouring blocks
            List<Block> round = new List<Block>(); 

            //the min. gathered memory at the moment is the input block
            first = block;
            last = block;
            occupiedBytes = block.size;

            //so, if we want minSize, do our best by going around until we got it!
            while (off < minSize)
            {
                round.Clear();

                //is there a block preceding that can be taken?
                if (first.previous != null)
                {
                    // Free neighbours are always taken; in-use ones only when unpinned, because
                    // those can be evicted.
                    if (!first.previous.in_use || !first.previous.is_pinned)
                    {
                        round.Add(first.previous);
                    }
                }

                //is there a block after that can be taken?
                if (last.next != null)
                {
                    if (!last.next.in_use || !last.next.is_pinned)
                    {
                        round.Add(last.next);
                    }
                }

                //nothing can be taken anymore => return FALSE
                if (round.Count == 0)
                    break;

                //find the candidate that is most profitable to take
                long maxProfit = 0;
                Block winner = null;
                foreach (Block candidate in round)
                {
                    long profit = 0L;

                    //free memory is more profitable
                    if (!candidate.in_use)
                    {
                        // Free memory is weighted four times as heavily as in-use memory because
                        // it costs no eviction. Ties go to the later candidate, which is the next
                        // neighbour.
                        profit += 4 * candidate.size;
                    }
                    else
                    {
                        profit += candidate.size;
                    }

                    if (profit >= maxProfit)
                    {
                        winner = candidate;
                        maxProfit = profit;
                    }
                }

                off += winner.size;
                occupiedBytes += winner.in_use ? winner.size : 0;

                //save the winner to our first/last variables
                if (winner == first.previous)
                {
                    first = winner;
                }
                else if (winner == last.next)
                {
                    last = winner;
                }
            }

            return off >= minSize;
        }

        private void MemFail(System.IO.TextWriter writer, long bytesRequested)
        {
            writer.WriteLine("Starting memory diagnostics subprogram...");

            //Initialize variables
            List<Block> allBlocks = new List<Block>();
            foreach (var blk_lst in this.blocks.Values)
            {
                allBlocks.AddRange(blk_lst);
            }

            long pinnedBytes = allBlocks.Where(s => s.in_use && s.is_pinned).Sum(s => s.size);
            int freelistSize = blocks.Count;
            // Keys are ascending, so the last key is the largest free block size.
            long largestFreeBlock = freelistSize == 0 ? 0 : blocks.Last().Key;

            //calculate device free and total memory
            PropertyVal<UnitCapabilities> caps = new PropertyVal<UnitCapabilities>();
            PrimaryDevice.Units.First().QueryProperty(UnitProperties.Capabilities, caps);

            //output fatal error message
            writer.WriteLine(string.Empty);
            writer.WriteLine("Amount of pinned memory: {0:#,##0} bytes", pinnedBytes);
            writer.WriteLine("Freelist size: {0} memory blocks", freelistSize);
            writer.WriteLine("    Largest free block: {0:#,##0} bytes, insufficient to hold request size of {1:#,##0} bytes", largestFreeBlock, bytesRequested);

            writer.WriteLine(string.Empty);
            writer.WriteLine("Process total: {0:#,##0}, Inuse: {1:#,##0} bytes, Free: {2:#,##0} bytes; Device total: {3:#,##0}, device free: {4:#,##0}", 
                this.stats.MemUsageAllocated, this.stats.MemUsageCurrent, this.stats.MemUsageAllocated - this.stats.MemUsageCurrent,
                caps.val.globalMemoryBytes, PrimaryDevice.EstimateAvailableMemory(this.memoryPool));


            for (int i = 0; i < this.chunks.Count; i++)
            {
                IMemChunk chunk = this.chunks[i];
                long chunkFree = allBlocks.Where(b => b.chunk == chunk).Sum(b => b.size);
                long chunkPinned = allBlocks.Where(b => b.chunk == chunk && b.in_use && b.is_pinned).Sum(b => b.size);
                // Fragmentation is the share of free bytes outside the largest free block; for
                // free blocks of 6 and 2 MB it is 25%.
                double frag = chunkFree == 0 ? 0d : 100d * (1.0 - (double)allBlocks.Where(b => b.chunk == chunk).Max(b => b.size) / (double)chunkFree);

                writer.Write("Chunk {0} size {1} bytes: ", i, chunk.SizeBytes);
                writer.Write("Fragmentation: {0:0.0}%, pinned: {1:#,##0} bytes ({3:0.0}%), free: {2:#,##0} bytes ({4:0.0}%)", 
                    frag, chunkPinned, chunkFree, (chunkPinned * 100) / chunk.SizeBytes, (chunkFree * 100) / chunk.SizeBytes);
                writer.WriteLine();
            }

            writer.WriteLine("Info: memory failure arises when too many large memory blocks are used "); 
            writer.WriteLine("simultaneously by the same kernel function, so that the runtime is unable to "); 
            writer.WriteLine("move blocks back to the CPU memory. Please split the input data into blocks and "); 
            writer.WriteLine("let the program process these blocks individually, to avoid the CUDA memory failure.");

            // Always throws after printing, so callers do not continue after MemFail.
            throw new ApplicationException(string.Format("[{0}] - OUT OF MEMORY detected!", PrimaryDevice.Name));
        }

        public void Free(UnifiedPtr ptr)
        {
            StopWatch watch = new StopWatch();
            watch.Start();

            if (this.splitter != null)
            {
                // Releases the sub-chunk view created by the splitter in Allocate; the parent
                // chunk stays.
                ptr.chunk.Dispose();
            }

            //retrieve the block
            Block b = ptr.memoryMgrData as Block;
            if (b == null)
            {
                throw new ApplicationException("CuMemoryMgr.Free received a wrong memory pointer!");
            }

            b.in_use = false;
            b.owner = null;            
            // Only unpinned blocks have an MRU node. This step must come before AddBlock, which
            // overwrites node.
            if ((b.flags & AllocationFlags.Pinned) == 0)
            { 
                this.mruList.Remove(b.node);
                b.node = null;
            }

            //stats
            long oldLen = b.size;

            //add it to the appropriate blocks list
            this.AddBlock(b);

            //coalesce adjacent blocks
            while (b.previous != null && !b.previous.in_use)
            {
                Block prev = b.previous;
                this.RemoveBlock(b);
                this.RemoveBlock(prev);

                //merge the blocks
                prev.size += b.size;
                prev.next = b.next;
                if (prev.next != null)
                    prev.next.previous = prev;

                
                b = prev;
                this.AddBlock(b);
            }
            while (b.next != null && !b.next.in_use)
            {
                Block next = b.next;
                this.RemoveBlock(b);
                this.RemoveBlock(next);
                //merge the blocks
                b.size += next.size;
                b.next = next.next;
                if (b.next != null)
                    b.next.previous = b;
                this.AddBlock(b);
            }        

            watch.Stop();

            this.stats.MemFreeTime += watch.Ticks;
            this.stats.MemUsageCurrent -= oldLen;
        }

        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            Block b = ptr.memoryMgrData as Block;
            if (b == null)
            {
                return;
            }

            if ((b.flags & AllocationFlags.Pinned) == 0)
            {
                b.flags |= AllocationFlags.Pinned;
                this.mruList.Remove(b.node);
                b.node = null;
            }
        }

        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            Block b = ptr.memoryMgrData as Block;
            if (b == null)
            {
                return false;
            }

            if ((b.flags & AllocationFlags.Pinned) > 0)
            {
                b.flags &= ~AllocationFlags.Pinned;
                // Unpinned blocks start as the most recently used, which shields them from
                // immediate eviction.
                b.node = this.mruList.AddFirst(b);
                return true;
            }

            return false;
        }

        public void Touch(UnifiedPtr ptr)
        {
            Block b = ptr.memoryMgrData as Block;
            if (b != null && (b.flags & AllocationFlags.Pinned) == 0)
            {
                this.mruList.Remove(b.node);
                b.node = this.mruList.AddFirst(b);
            }
        }

        public bool TryGetSize(UnifiedPtr ptr, out long size)
        {
            Block b = ptr.memoryMgrData as Block;
            size = 0;
            if (b == null)
                return false;

            size = b.size; 
            return true;
        }

        public IPinnableObject GetOwner(UnifiedPtr ptr)
        {
            Block b = ptr.memoryMgrData as Block;
            if (b == null)
                return null;

            return b.owner;
        }

        public bool IsPinned(UnifiedPtr ptr)
        {
            Block b = ptr.memoryMgrData as Block;
            if (b == null)
                return false;

            return b.is_pinned;
        }

        #endregion

        public delegate IMemChunk MemChunkSplitter(UnifiedPtr ptr, long size);

        private int id;
        private GPUMemoryModel memoryModel = GPUMemoryModel.MediumFootprint;

        public AutoMemoryMgr(IComputationDevice[] devices, MemoryPool memoryPool, GPUMemoryModel memoryModel, int reservedGPUMemMB, MemChunkSplitter splitter = null)
        {
            this.devices = devices;
            this.memoryPool = memoryPool;
            this.memoryModel = memoryModel;

            this.splitter = splitter;           //only for kernels, not for the host memory!
            switch (memoryModel)
            {
                case GPUMemoryModel.SmallFootprint:
                    this.DEFAULT_CHUNK_SIZE = 1024 * 1024 * 16;
                    this.RESERVED_SYSTEM_MEMORY = reservedGPUMemMB * 1024L * 1024L;
                    break;
                case GPUMemoryModel.MediumFootprint:
                    this.DEFAULT_CHUNK_SIZE = 1024 * 1024 * 64;
                    this.RESERVED_SYSTEM_MEMORY = reservedGPUMemMB * 1024L * 1024L;
                    break;
                case GPUMemoryModel.LargeFootprint:
                    this.RESERVED_SYSTEM_MEMORY = reservedGPUMemMB * 1024L * 1024L;
                    // Adjustable uses all memory the device reports as available, minus the
                    // reserve, as the first chunk.
                    this.DEFAULT_CHUNK_SIZE = devices[0].EstimateAvailableMemory(this.memoryPool) - this.RESERVED_SYSTEM_MEMORY;
                    break;
            }            
            // Host-pinned pools start from small 1 MB chunks instead of the device default.
            this.nextChunkSize = this.memoryPool == MemoryPool.Device ? DEFAULT_CHUNK_SIZE : PINNED_CHUNK_SIZE;
        }

        public AutoMemoryMgr(IComputationDevice device, MemoryPool memoryPool, GPUMemoryModel memoryModel, int reservedGPUMemMB, MemChunkSplitter splitter = null)
            : this(new IComputationDevice[] { device }, memoryPool, memoryModel, reservedGPUMemMB, splitter) { }

        public IComputationDevice[] Devices { get { return this.devices; } }
        public IComputationDevice PrimaryDevice { get { return this.devices[0]; } }

        public MemoryPool Pool { get { return this.memoryPool; } }

        public string Name
        {
            get { return "Automatic memory manager"; }
        }

        public int Id 
        { 
            get { return this.id; }
            set
            {
                this.id = value;
                this.DeviceMemoryPool = new DeviceMemoryPool(this.devices, this.memoryPool, this.id);
            }
        }

        public DeviceMemoryPool DeviceMemoryPool { get; private set; }

        public void Dispose()
        {
            // Releases chunks in reverse order so removing each one from the list does not shift
            // the indices still to be visited.
            for (int i = this.chunks.Count - 1; i >= 0; i--)
            {
                this.FreeChunk(this.chunks[i]);
            }
            chunks.Clear();
        }
    }
}
