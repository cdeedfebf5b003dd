/*
 * Serves small requests from pooled fixed-size blocks and sends larger ones to rootMemoryMgr.
 * Sizes are aligned to STEP_SIZE, and each size class has an index of size/STEP_SIZE. Each class
 * also has a current SmallChunk, carved in order into NUM_BLOCKS blocks, and a free list of
 * returned blocks that is tried first. Block objects travel in each pointer's memoryMgrData; that
 * is how the per-pointer methods tell small blocks from root pointers. A chunk's memory is
 * disposed when its last block is freed, unless it is still its class's current chunk.
 */
using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.MemoryMgr
{
    internal sealed class SmallHeapMgr : IMemoryMgr
    {
        private readonly IComputationDevice[] devices;
        private readonly int maxBlockSize;
        /// <summary>
        /// Current chunk for each size class; a slot is null before first use and again after its
        /// chunk has handed out all NUM_BLOCKS blocks.
        /// </summary>
        private readonly SmallChunk[] entries;
        /// <summary>
        /// Returned blocks for each size class. Each list is created with the class's first chunk,
        /// and its blocks are reused before new ones are carved.
        /// </summary>
        private readonly LinkedList<Block>[] freeList;
        private readonly MemoryPool pool;
        private readonly IMemoryMgr rootMemoryMgr;
        private int id;
        private const int STEP_SIZE = 16;
        private const int NUM_BLOCKS = 256;

        private sealed class SmallChunk
        {
            public IMemChunk data;
            public int blockSize;
            public int countAllocated;
            /// <summary>
            /// countAvail counts blocks never handed out; countAllocated counts blocks in use,
            /// including ones reused from the free list.
            /// </summary>
            public int countAvail;
        }

        private sealed class Block
        {
            public SmallChunk chunk;
            public int offset;
            public IPinnableObject owner;
            public bool pinned;
        }

        public SmallHeapMgr(IComputationDevice device, MemoryPool pool, int maxBlockSize, IMemoryMgr rootMemoryMgr)
        {
            this.devices = new[]{device};
            this.maxBlockSize = maxBlockSize;
            this.pool = pool;
            this.rootMemoryMgr = rootMemoryMgr;
            // One slot for each STEP_SIZE multiple up to maxBlockSize: a maxBlockSize of 100 gives
            // (100+15)/16+1 = 8 slots, indices 0 to 7.
            entries = new SmallChunk[(maxBlockSize + STEP_SIZE - 1)/STEP_SIZE + 1];
            freeList = new LinkedList<Block>[entries.Length];
        }

        /// <summary>
        /// Takes the most recently freed block of the size class if there is one. Otherwise it
        /// takes the next unused block of the current chunk, first creating a chunk of size *
        /// NUM_BLOCKS bytes when the class has none; for example, 32-byte blocks come from
        /// 8192-byte chunks.
        /// </summary>
        public UnifiedPtr Allocate(int size, IPinnableObject owner, bool pinned)
        {
            size = Utils.AlignOffset(size, STEP_SIZE);

            int index = CalculateIndex(size);

            var free = freeList[index];
            if (free != null && free.Count > 0)
            {
                var block = free.First.Value;
                free.RemoveFirst();
                block.chunk.countAllocated++;
                block.owner = owner;
                block.pinned = pinned;
                return new UnifiedPtr(this, block.chunk.data, block.offset, block);
            }

            var entry = entries[index];
            if (entry == null)
            {
                entry = new SmallChunk {
                    data = PrimaryDevice.AllocateMemoryResource(pool, size * NUM_BLOCKS, AllocateMemoryFlags.None),
                    countAvail = NUM_BLOCKS,
                    countAllocated = 0,
                    blockSize = size
                };
                entries[index] = entry;
                if (freeList[index] == null)
                    freeList[index] = new LinkedList<Block>();
            }

            var freeBlock = new Block
            {
                chunk = entry,
                offset = (NUM_BLOCKS - entry.countAvail) * size,
                owner = owner,
                pinned = pinned
            };
            // A full chunk leaves entries, so the next request of this size starts a new chunk.
            // The full chunk lives on through its blocks, and Free disposes it later.
            if (--entry.countAvail == 0)
                entries[index] = null;
            entry.countAllocated++;
            return new UnifiedPtr(this, freeBlock.chunk.data, freeBlock.offset, freeBlock);
        }

        public void Free(UnifiedPtr ptr)
        {
            // A pointer without a Block came from rootMemoryMgr and goes back there.
            var block = ptr.memoryMgrData as Block;

            if (block == null) {
                rootMemoryMgr.Free(ptr);
                return;
            }

            // blockSize is the aligned size that set the index at allocation, so this finds the
            // same class.
            var index = CalculateIndex(block.chunk.blockSize);

            block.owner = null;
            block.pinned = false;

            var oldChunk = block.chunk;
            // A chunk that is no longer current and has no blocks in use is dropped. Its blocks
            // are removed from the free list before its memory is disposed, so no later Allocate
            // can hand out a block from freed memory. Freed blocks of any other chunk go to the
            // head of the free list for reuse.
            if (--oldChunk.countAllocated == 0 && block.chunk != entries[index]) {
                var node = freeList[index].First;
                while (node != null) {
                    var next = node.Next;
                    if (node.Value.chunk == oldChunk)
                        freeList[index].Remove(node);
                    node = next;
                }
                block.chunk.data.Dispose();
            } else {
                freeList[index].AddFirst(block);
            }
        }

        private int CalculateIndex(int size)
        {
            int index = size/STEP_SIZE;
            return index;
        }

        public IComputationDevice[] Devices
        {
            get { return devices; }
        }

        public IComputationDevice PrimaryDevice
        {
            get { return devices[0]; }
        }

        public MemoryPool Pool
        {
            get { return pool; }
        }

        /// <summary>
        /// Requests from 0 up to, but not including, maxBlockSize are guaranteed; all other sizes,
        /// including negative ones, are answered by rootMemoryMgr.
        /// </summary>
        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            return bytes >= 0 && bytes < maxBlockSize
                       ? CanAllocateResults.Guaranteed
                       : rootMemoryMgr.CanAllocate(bytes, flags);
        }

        public UnifiedPtr Allocate(MatrixElemTypeId elemType, Type elemRawType, int elemSize, int numChannels, int[] dims,
            AllocationFlags flags, IPinnableObject owner)
        {
            var size = Utils.Product(dims) * elemSize;
            // Sizes up to and including maxBlockSize stay in the small heap.
            if (size > maxBlockSize)
            {
                return rootMemoryMgr.Allocate(elemType, elemRawType, elemSize, numChannels, dims, flags, owner);
            }

            // Only the Pinned bit is tested, so other flags may be set alongside it.
            bool pinned = ((int) flags & (int) AllocationFlags.Pinned) > 0;
            return Allocate(Utils.ConvertLongToInt(size), owner, pinned);
        }

        /// <summary>
        /// For a small block, pinning only sets a flag on its Block.
        /// </summary>
        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            var block = ptr.memoryMgrData as Block;
            if (block == null)
            {
                rootMemoryMgr.PinMemoryBlock(ptr);
                return;
            }

            block.pinned = true;
        }

        /// <summary>
        /// Always returns true for a small block, even when the block was not pinned.
        /// </summary>
        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            var block = ptr.memoryMgrData as Block;
            if (block == null)
            {
                return rootMemoryMgr.UnpinMemoryBlock(ptr);
            }

            block.pinned = false;
            return true;
        }


        public void Touch(UnifiedPtr ptr)
        {
            var block = ptr.memoryMgrData as Block;
            if (block == null)
                rootMemoryMgr.Touch(ptr);
            return;
        }

        /// <summary>
        /// Reports the block's size class, not the requested size. Root pointers are not forwarded;
        /// they report false with size 0.
        /// </summary>
        public bool TryGetSize(UnifiedPtr ptr, out long size)
        {
            var block = ptr.memoryMgrData as Block;
            if (block == null)
            {
                size = 0;
                return false;
            }
            size = block.chunk.blockSize;
            return true;
        }

        public IPinnableObject GetOwner(UnifiedPtr ptr)
        {
            var block = ptr.memoryMgrData as Block;
            if (block == null)
            {
                return rootMemoryMgr.GetOwner(ptr);
            }

            return block.owner;
        }

        public bool IsPinned(UnifiedPtr ptr)
        {
            var block = ptr.memoryMgrData as Block;
            if (block == null)
            {
                return rootMemoryMgr.IsPinned(ptr);
            }

            return block.pinned;
        }

        public string Name
        {
            get { return "Small object heap"; }
        }

        /// <summary>
        /// Reports only rootMemoryMgr's figures; chunks that the small heap takes directly from the
        /// device are not counted.
        /// </summary>
        public MemoryStats GetMemoryStats()
        {
            return rootMemoryMgr.GetMemoryStats();
        }

        public int Id
        {
            get { return id; }
            // Forwards the id to rootMemoryMgr when there is one.
            set
            {
                id = value;
                if (rootMemoryMgr != null)
                    rootMemoryMgr.Id = id;
            }
        }

        public DeviceMemoryPool DeviceMemoryPool
        {
            get { return rootMemoryMgr.DeviceMemoryPool; }
        }

        /// <summary>
        /// Disposes the memory of each size class's current chunk.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in entries)
            {
                if (entry != null)
                {
                    entry.data.Dispose();
                }
            }
        }
    }
}
