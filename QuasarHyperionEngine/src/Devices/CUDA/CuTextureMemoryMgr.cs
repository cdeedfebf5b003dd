/*
 * Manages CUDA arrays for matrix data on one device and recycles freed arrays through a pool
 * capped at 64 MiB, keyed by format, dimension count, dims and channels. Allocate maps the element
 * type to an array format, builds the pool key and either takes the newest pooled array for that
 * key or creates a new one through the driver, then wraps it in a TextureChunk. Free rebuilds the
 * key from the chunk's driver descriptor and either destroys the array at once when it exceeds the
 * cap, or evicts the oldest pooled arrays until it fits and then pools it. The dictionary, the
 * byte total poolSize, the timestamp counter and memStats are shared by these paths, and Dispose
 * destroys whatever is still pooled.
 */
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations;
using Quasar.Computations.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.MemoryResourceMgr;
namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <summary>
    /// Texture memory manager.
    /// </summary>
    internal sealed class CuTextureMemoryMgr : IMemoryMgr
    {
        #region Members
        /// <summary>
        /// Freed arrays are not destroyed right away. They are kept in a pool keyed by format and
        /// shape and handed back to later allocations with the same key.
        /// </summary>
        private const MemoryPool pool = MemoryPool.TextureMem;
        /// <summary>
        /// Allocate adds the key size to MemUsageAllocated and MemUsageCurrent; Free subtracts the
        /// chunk's SizeBytes from MemUsageCurrent, so the two sizes must agree for the current
        /// figure to return to its start.
        /// </summary>
        MemoryStats memStats = new MemoryStats();


        /// <summary>
        /// Holds exactly one device; driver calls, format choice and new chunks all go through
        /// element 0.
        /// </summary>
        private readonly CuDevice[] devices;
        /// <summary>
        /// Subtracted from the device's estimate only in CanAllocate; Allocate itself does not
        /// check it.
        /// </summary>
        private readonly long reservedGPUMemory;
        /// <summary>
        /// Stays 0 until the Id setter is called.
        /// </summary>
        private int id;
        #endregion


        /// <summary>
        /// The pool descriptor built here uses the single-device overload and the Id as it stands
        /// at construction, which is 0.
        /// </summary>
        public CuTextureMemoryMgr(CuDevice device, long reservedGPUMemory)
        {
            this.devices = new CuDevice[] { device };
            this.reservedGPUMemory = reservedGPUMemory;

            this.DeviceMemoryPool = new DeviceMemoryPool(device, MemoryPool.TextureMem, Id);

        }

        /// <summary>
        /// Driver wrapper of the one device, used for array creation, pool eviction and Dispose.
        /// </summary>
        private GASS.CUDA.CUDA cuda
        {
            get { return devices[0].cuda; }
        }
        #region Member functions
        /// <summary>
        /// The cast throws for a chunk of another type, so only pointers returned by this manager's
        /// Allocate may be passed.
        /// </summary>
        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            ((CuTextureMemoryMgr.TextureChunk)ptr.chunk).Pinned = true;
        }

        /// <summary>
        /// Always reports success, whether or not the chunk was pinned before.
        /// </summary>
        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            ((CuTextureMemoryMgr.TextureChunk)ptr.chunk).Pinned = false;
            return true;
        }

        /// <summary>
        /// Does nothing, so pool eviction never depends on how recently a live chunk was used.
        /// </summary>
        public void Touch(UnifiedPtr ptr)
        {
        }

        /// <summary>
        /// Unlike the other accessors, this uses a type test, so a foreign chunk yields false and
        /// size 0 instead of an exception; the size itself is re-read from the driver on each call.
        /// </summary>
        public bool TryGetSize(UnifiedPtr ptr, out Int64 size)
        {
            TextureChunk chunk = ptr.chunk as TextureChunk;
            if (chunk != null)
            {
                size = chunk.SizeBytes;
                return true;
            }
            else
            {
                size = 0;
                return false;
            }
        }

        public IPinnableObject GetOwner(UnifiedPtr ptr)
        {
            return ((CuTextureMemoryMgr.TextureChunk)ptr.chunk).Owner;
        }

        public bool IsPinned(UnifiedPtr ptr)
        {
            return ((CuTextureMemoryMgr.TextureChunk)ptr.chunk).Pinned;
        }

        public string Name
        {
            get { return "CUDA texture memory manager"; }
        }

        public MemoryStats GetMemoryStats()
        {
            return memStats;
        }

        public IComputationDevice[] Devices
        {
            get { return devices; }
        }

        public IComputationDevice PrimaryDevice
        {
            get { return devices[0]; }
        }

        /// <summary>
        /// Fixed value, the same as the pool constant used for the descriptor.
        /// </summary>
        public MemoryPool Pool
        {            
            get { return MemoryPool.TextureMem;}
        }

        /// <summary>
        /// The flags are ignored, and pooled arrays count neither way. Example: an estimate of 1000
        /// MB with 200 MB reserved leaves 800 MB, so an 800 MB request fails and a 799 MB one is
        /// Likely.
        /// </summary>
        public CanAllocateResults CanAllocate(Int64 bytes, AllocationFlags flags)
        {
            // Succeeds only when the estimate is strictly larger than the request plus the
            // reserved amount.
            if (PrimaryDevice.EstimateAvailableMemory(MemoryPool.TextureMem) - reservedGPUMemory > bytes)
                return CanAllocateResults.Likely;
            return CanAllocateResults.Fail;
        }
        #endregion
        /// <summary>
        /// Axis order is reversed: dim1 is the slowest axis, so it becomes Height in 2D and Depth
        /// in 3D. For 1D the three dims are multiplied, e.g. 100x1x1 gives width 100.
        /// </summary>
        private static CUarray AllocateArray(GASS.CUDA.CUDA cuda, CUArrayFormat arrayFormat, int numdims, int dim1, int dim2, int dim3, int numChannels)
        {
            CUarray array;
            switch (numdims)
            {
                case 1:
                    // A height of 0 asks the driver for a one-dimensional array, so only the width
                    // carries the element count.
                    array = cuda.CreateArray(arrayFormat, (uint)(dim1 * dim2 * dim3), 0, cudaCreateArrayFlags.cudaArraySurfaceLoadStore);
                    break;
                case 2:
                    // Example: dims 480x640 give width 640 and height 480.
                    array = cuda.CreateArray(arrayFormat, (uint)dim2, (uint)dim1, cudaCreateArrayFlags.cudaArraySurfaceLoadStore);
                    break;
                case 3:
                    // Single-channel volumes need the 3D descriptor; multi-channel ones pass the
                    // channel count as the first size to the four-size overload.
                    if (numChannels == 1)
                    {
                        CUDAArray3DDescriptor desc = new CUDAArray3DDescriptor()
                        {
                            Depth = (uint)dim1,
                            Height = (uint)dim2,
                            Width = (uint)dim3,
                            NumChannels = 1,
                            Format = arrayFormat,
                            Flags = (uint)cudaCreateArrayFlags.cudaArraySurfaceLoadStore
                        };
                        array = cuda.CreateArray(desc);
                    }
                    else array = cuda.CreateArray(arrayFormat, (uint)numChannels, (uint)dim2, (uint)dim1, cudaCreateArrayFlags.cudaArraySurfaceLoadStore);
                    break;
                // Channels are set in the descriptor here, so the width stays dim3, unlike the
                // multi-channel 3D case.
                case 4:
                    CUDAArray3DDescriptor desc2 = new CUDAArray3DDescriptor()
                    {
                        Depth = (uint)dim1,
                        Height = (uint)dim2,
                        Width = (uint)dim3,
                        NumChannels = (uint)numChannels,
                        Format = arrayFormat,
                        Flags = (uint)cudaCreateArrayFlags.cudaArraySurfaceLoadStore
                    };
                    array = cuda.CreateArray(desc2);
                    break;
                // Any dimension count outside 1 to 4 lands here before a driver call is made.
                default:
                    throw new NotSupportedException("Cannot allocate texture memory for matrices with dimension>4 !");
            }
            return array;
        }

        /// <summary>
        /// Returns a fresh chunk on every call, even when the underlying array comes from the pool,
        /// and the pinned state is taken from the flags, not from any earlier chunk.
        /// </summary>
        public UnifiedPtr Allocate(MatrixElemTypeId elemTypeId, Type elemRawType, Int32 elemSize, Int32 numChannels, Int32[] dims, AllocationFlags flags, IPinnableObject owner)
        {
            var numdims = CoreUtils.CountDims(dims);

            // An unmapped element type yields the MAX format, and CalculateSize then throws
            // through GetFormatBytes before the pool or the driver is touched.
            var arrayFormat = GetArrayFormat(elemTypeId);

            // For 1D the product lands in dim2 with dim1 and dim3 at 1, e.g. 100x1x1 gives key
            // 1x100x1; this matches what TextureChunk.Dims reports for a 1D array, so Free
            // rebuilds the same key.
            var key = numdims == 1
                ? new ArrayPoolKey(arrayFormat, numdims, 1, dims[0] * dims[1] * dims[2], 1, numChannels)
                : new ArrayPoolKey(arrayFormat, numdims, dims[0], dims[1], dims[2], numChannels);
            // Example: a 480x640 float matrix with dims[2] of 1 gives 480*640*1*4 = 1,228,800
            // bytes.
            long allocatedBytes = CalculateSize(key);

            List<ArrayPoolValue> list;
            CUarray array;

            // The most recently pooled array of the same key is reused, LIFO. No driver call is
            // made, and the pooled bytes leave the pool count.
            if (arrayPool.TryGetValue(key, out list) && list.Count > 0)
            {
                // Already exists: fetch directly from pool
                var lastElem = list[list.Count - 1];
                // Removing from the end keeps the list's remaining order, so later Frees append
                // after the older entries.
                list.RemoveAt(list.Count - 1);                
                // The key size is subtracted, mirroring the amount Free added for this key.
                poolSize -= allocatedBytes;
                array = lastElem.array;
            }
            else
            {
                // Does not exist in the pool. Allocate a new one
                var watch = new StopWatch();
                watch.Start();

                ((CuDevice)PrimaryDevice).Select();
                // The device is selected first so that the array is created in this device's
                // context.
                array = AllocateArray(cuda, arrayFormat, numdims, dims[0], dims[1], dims[2], numChannels);

                watch.Stop();
                memStats.MemAllocTime += watch.Ticks;
            }                                               

            // Reused arrays count as new allocations in the statistics, but only fresh ones add to
            // the allocation time.
            memStats.MemUsageAllocated += allocatedBytes;
            memStats.MemUsageCurrent += allocatedBytes;
            // Keeps the peak of the current usage seen after any allocation.
            memStats.MemUsageMax = Math.Max(memStats.MemUsageMax, memStats.MemUsageCurrent);

            // The pinned bit is tested by masking the flags, so any other flags set alongside it
            // don't matter.
            return new UnifiedPtr(this, new CuTextureMemoryMgr.TextureChunk(devices[0], owner, array, numdims, numChannels, (flags & AllocationFlags.Pinned) > 0));
        }
        #region Texture memory array pool
        /// <summary>
        /// Shape identity for the pool; arrays with equal keys are treated as interchangeable, so
        /// every field that affects the driver array must be part of it.
        /// </summary>
        public struct ArrayPoolKey
        {
            public CUArrayFormat arrayFormat;
            public int numdims;
            public int dim1;
            public int dim2;
            public int dim3;
            public int numChannels;

            public ArrayPoolKey(CUArrayFormat arrayFormat, int numdims, int dim1, int dim2, int dim3, int numChannels)
            {
                this.arrayFormat = arrayFormat;
                this.numdims = numdims;
                this.dim1 = dim1;
                this.dim2 = dim2;
                this.dim3 = dim3;
                this.numChannels = numChannels;
            }

            public override bool  Equals(object obj)
            {
                // The unboxing cast assumes the argument is an ArrayPoolKey; the dictionary only
                // compares keys of this type.
                ArrayPoolKey other = (ArrayPoolKey)obj;
                return (other.arrayFormat == arrayFormat && other.numdims == numdims && other.dim1 == dim1 && other.dim2 == dim2 && other.dim3 == dim3 && other.numChannels == numChannels);
            }
            
            public override int GetHashCode()
            {
                // XOR of small fields collides easily, e.g. swapped dims give equal hashes; Equals
                // still tells them apart.
                return (int)arrayFormat ^ numdims ^ dim1 ^ dim2 ^ dim3 ^ numChannels;
            }
        };
        /// <summary>
        /// One pooled array with the counter value from when Free added it, used to find the oldest
        /// entry on eviction.
        /// </summary>
        public struct ArrayPoolValue
        {
            public int timeAdded;
            public CUarray array;

            public ArrayPoolValue(CUarray array, int timeAdded)
            {
                this.array = array;
                this.timeAdded = timeAdded;
            }
        };

        /// <summary>
        /// One list per key, with the most recently freed array at the end; lists emptied by
        /// Allocate or eviction stay in the dictionary.
        /// </summary>
        readonly Dictionary<ArrayPoolKey, List<ArrayPoolValue>> arrayPool = new Dictionary<ArrayPoolKey,List<ArrayPoolValue>>();
        /// <summary>
        /// Pre-incremented in Free, so the first stamp is 1; stamps keep growing until Dispose
        /// clears the pool and resets this to 0.
        /// </summary>
        int time;
        /// <summary>
        /// Sum of CalculateSize over all pooled arrays; it never includes arrays held by live
        /// chunks.
        /// </summary>
        long poolSize;
        /// <summary>
        /// 64 MiB, i.e. 67,108,864 bytes, both the pool cap and the largest array that can be
        /// pooled at all.
        /// </summary>
        const long maxPoolSize = 1024 * 1024 * 64;

        /// <summary>
        /// Example for 4 dims: 16x16x16 with 2 half channels gives 2*16*16*16*2 = 16,384 bytes.
        /// </summary>
        private static long CalculateSize(ArrayPoolKey key)
        {
            // For up to 3 dims, dim3 carries the channel count when there are several channels.
            // Example: 256x256x4 float gives 1,048,576 bytes.
            if (key.numdims <= 3)
                return (long)key.dim1 * key.dim2 * key.dim3 * GetFormatBytes(key.arrayFormat);
            else // 4 dims!
                return (long)key.numChannels * key.dim1 * key.dim2 * key.dim3 * GetFormatBytes(key.arrayFormat);
        }

        public void Free(UnifiedPtr ptr)
        {
            // Only chunks from this manager may be passed in; the cast throws otherwise.
            var chunk = (TextureChunk)ptr.chunk;

            // Read from the driver descriptor rather than from the key, so it matches what
            // Allocate counted only as long as SizeBytes and CalculateSize agree for this shape.
            var allocatedBytes = chunk.SizeBytes;
            var arrayPoolKey = GetKeyFromTexChunk(chunk);            

            // Fast check: release very large objects immediately
            if (allocatedBytes > maxPoolSize)
            {
                // forget about this instance: no pool support or buffer too large
                var watch = new StopWatch();
                watch.Start();
                ((CuTextureMemoryMgr.TextureChunk)ptr.chunk).Dispose();
                watch.Stop();
                memStats.MemFreeTime += watch.Ticks;
            }
            else
            {
                // Make room in pool
                while (poolSize + allocatedBytes > maxPoolSize)
                    if (!PoolReplacementStrategy())
                        break;

                // Add to pool with time stamp
                var poolValue = new ArrayPoolValue(chunk.Array, ++time);
                List<ArrayPoolValue> list;
                if (!arrayPool.TryGetValue(arrayPoolKey, out list))
                {
                    arrayPool[arrayPoolKey] = list = new List<ArrayPoolValue>();
                }
                // The chunk is not disposed on this path, so its handle still refers to the array
                // now held by the pool.
                list.Add(poolValue);
                poolSize += allocatedBytes;
            }

            // Applied on both paths, since either way the bytes stop counting as in use.
            memStats.MemUsageCurrent -= allocatedBytes;
        }

        private ArrayPoolKey GetKeyFromTexChunk(TextureChunk texChunk)
        {
            // Each property access queries the driver; Dims returns the axes in allocation order,
            // so the key equals the one Allocate built.
            return new ArrayPoolKey(texChunk.ArrayFormat, texChunk.NumDims, texChunk.Dims[0], texChunk.Dims[1], texChunk.Dims[2], texChunk.NumChannels);
        }

        /// <summary>
        /// Finds and destroys the pooled array with the smallest timestamp across all keys. Returns
        /// false when the pool is empty.
        /// </summary>
        private bool PoolReplacementStrategy()
        {
            // A full scan over every key and entry, so eviction costs time linear in the number of
            // pooled arrays.
            List<ArrayPoolValue> minList = null;
            ArrayPoolKey minKey = new ArrayPoolKey();
            int minPos = 0;
            int minTimeStamp = 0;

            foreach (var kv in arrayPool)
            {
                var list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    // The null check lets the first entry seed the minimum whatever the initial
                    // timestamp of 0 is.
                    if (minList != null && list[i].timeAdded >= minTimeStamp)
                        continue;

                    minTimeStamp = list[i].timeAdded;
                    minList = list;
                    minPos = i;
                    minKey = kv.Key;
                }
            }

            if (minList != null)
            {
                var minVal = minList[minPos];
                cuda.DestroyArray(minVal.array);
                // The list is left in the dictionary even when it becomes empty; Allocate checks
                // Count, so an empty list counts as a miss.
                minList.RemoveAt(minPos);
                // Uses the key size, matching what Allocate subtracted and Free added for that
                // key.
                poolSize -= CalculateSize(minKey);
                return true;
            }
            return false;
        }
        #endregion
        /// <summary>
        /// Maps matrix element types to driver array formats; the float mapping depends on the
        /// device's runtime setting.
        /// </summary>
        CUArrayFormat GetArrayFormat(MatrixElemTypeId elemTypeId)
        {
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8:
                    return CUArrayFormat.CU_AD_FORMAT_SIGNED_INT8;
                case MatrixElemTypeId.Int16:
                    return CUArrayFormat.CU_AD_FORMAT_SIGNED_INT16;
                case MatrixElemTypeId.Int32:
                    return CUArrayFormat.CU_AD_FORMAT_SIGNED_INT32;
                case MatrixElemTypeId.UInt8:
                    return CUArrayFormat.CU_AD_FORMAT_UNSIGNED_INT8;
                case MatrixElemTypeId.UInt16:
                    return CUArrayFormat.CU_AD_FORMAT_UNSIGNED_INT16;
                case MatrixElemTypeId.UInt32:
                    return CUArrayFormat.CU_AD_FORMAT_UNSIGNED_INT32;
                case MatrixElemTypeId.Single:
                // Single and SingleComplex share one format, so a complex matrix's layout is
                // expressed only through its dims and channels.
                case MatrixElemTypeId.SingleComplex:
                    if (devices[0].RuntimeSettings.UseHW16bitFloatTextures)
                        return CUArrayFormat.CU_AD_FORMAT_HALF;
                    else return CUArrayFormat.CU_AD_FORMAT_FLOAT;
                case MatrixElemTypeId.Half:
                    return CUArrayFormat.CU_AD_FORMAT_HALF;
            }
            // Unmapped element types yield CU_AD_FORMAT_MAX, which GetFormatBytes rejects by
            // throwing.
            return CUArrayFormat.CU_AD_FORMAT_MAX;
        }

        /// <summary>
        /// Setting the id replaces the pool descriptor with one built from the device array and the
        /// pool constant.
        /// </summary>
        public Int32 Id
        {
            get
            {
                return id;
            }
            // Changing the id rebuilds the device memory pool descriptor.
            set
            {
                id = value;
                DeviceMemoryPool = new DeviceMemoryPool(devices, pool, id);        
            }
        }

        public DeviceMemoryPool DeviceMemoryPool { get; private set; }

        /// <summary>
        /// Destroys only the pooled arrays; arrays still held by live chunks are not touched.
        /// </summary>
        public void Dispose()
        {
            // Flattens all per-key lists, so every pooled array is destroyed once.
            foreach (var array in arrayPool.Values.SelectMany(v => v))
                this.cuda.DestroyArray(array.array);

            this.arrayPool.Clear();
            this.poolSize = 0;
            // Resetting the counter here keeps stamps ordered only within the now empty pool.
            this.time = 0;
        }

        /// <summary>
        /// CUDA Memory chunk that wraps:
        /// - CUDA memory array
        /// </summary>
        public sealed class TextureChunk : IMemChunk
        {
            private readonly CuDevice device;
            private CUarray array;
            private readonly int numdims;            
            private readonly int numchannels;

            public TextureChunk(CuDevice device, IPinnableObject owner, CUarray array, Int32 numdims, Int32 numchannels, bool pinned)
            {
                this.device = device;
                this.Owner = owner;
                this.array = array;
                this.numdims = numdims;
                this.numchannels = numchannels;
                this.Pinned = pinned;
            }

            public bool Pinned { get; set; }

            public IPinnableObject Owner { get; private set; }

            public CUarray Array
            {
                get { return this.array; }
            }

            public Int32 NumDims
            {
                get { return this.numdims; }
            }

            public int DeviceId
            {
                // Ordinal of the device's first computation unit.
                get { return ((CuComputationUnit)device.Units.First()).ordinal; }
            }

            /// <summary>
            /// Recomputed from the driver's descriptor, so a multi-channel 3D array (width =
            /// channels) gives the same size as CalculateSize.
            /// </summary>
            public Int64 SizeBytes
            {
                get
                {
                    // 1D and 2D arrays use the 2D descriptor; a 1D array reports height 0, so Max
                    // lifts it to 1. Example: 1D width 100 in half format gives 100*1*2 = 200
                    // bytes.
                    if (this.numdims <= 2)
                    {
                        var desc = device.cuda.GetArrayDescriptor(array);
                        return (int)desc.Width * Math.Max((int)desc.Height, 1) * CuTextureMemoryMgr.GetFormatBytes(desc.Format);
                    }
                    else if (this.numdims == 3)
                    {
                        var desc = device.cuda.GetArray3DDescriptor(array);
                        return (int)desc.Width * (int)desc.Height * (int)desc.Depth * CuTextureMemoryMgr.GetFormatBytes(desc.Format);
                    }
                    else if (this.numdims == 4)
                    {
                        var desc = device.cuda.GetArray3DDescriptor(array);
                        // Here the descriptor holds no channel factor in its extents, so the
                        // stored channel count multiplies the size.
                        return ((int)desc.Width * (int)desc.Height * (int)desc.Depth) * NumChannels * CuTextureMemoryMgr.GetFormatBytes(desc.Format);
                    }
                    else throw new NotSupportedException();
                }
            }

            public Int32[] Dims
            {
                get
                {
                    if (this.numdims <= 2)
                    {
                        var desc = device.cuda.GetArrayDescriptor(array);
                        // Returns the axes in the order Allocate was given them, so
                        // GetKeyFromTexChunk rebuilds the original pool key.
                        return new int[] { Math.Max((int)desc.Height, 1), (int)desc.Width, 1 };
                    }
                    else if (this.numdims == 3 && this.numchannels == 1)
                    {
                        var desc = device.cuda.GetArray3DDescriptor(array);
                        // The 3D descriptor's Depth, Height, Width are reversed back to dim1,
                        // dim2, dim3 as Allocate received them.
                        return new int[] { (int)desc.Depth, (int)desc.Height, (int)desc.Width };
                    }
                    else if (this.numdims == 3)
                    {
                        var desc = device.cuda.GetArrayDescriptor(array);
                        // Multi-channel 3D arrays are read through the 2D descriptor, and the
                        // stored channel count fills the third position.
                        return new int[] { (int)desc.Height, (int)desc.Width, this.numchannels };
                    }
                    else if (this.numdims == 4)
                    {
                        var desc = device.cuda.GetArray3DDescriptor(array);
                        // Four entries for 4D; GetKeyFromTexChunk uses only the first three,
                        // taking channels from NumChannels.
                        return new int[] { (int)desc.Depth, (int)desc.Height, (int)desc.Width, this.numchannels };
                    }
                    else throw new NotSupportedException();
                }
            }

            public CUArrayFormat ArrayFormat
            {
                get
                {
                    if (this.numdims <= 2)
                    {
                        // Picks the descriptor query that matches how the array was created for
                        // this dimension count.
                        return device.cuda.GetArrayDescriptor(array).Format;
                    }
                    else if (this.numdims == 3 || this.numdims == 4)
                    {
                        return device.cuda.GetArray3DDescriptor(array).Format;
                    }
                    else throw new NotSupportedException();
                }
            }

            public int ElemSize
            {
                get
                {
                    // Bytes per single component of the format, not per multi-channel element.
                    return CuTextureMemoryMgr.GetFormatBytes(ArrayFormat);
                }
            }

            public Int32 NumChannels
            {
                get { return this.numchannels; }
            }

            /// <summary>
            /// Frees only the driver array; the owner and pinned state are left as they are.
            /// </summary>
            public void Dispose()
            {
                // Resetting the handle makes a second Dispose a no-op.
                if (array.Pointer != IntPtr.Zero)
                {
                    // The owning device is selected so the destroy call runs in the context that
                    // created the array.
                    device.Select();
                    this.device.cuda.DestroyArray(array);
                    array = new CUarray();
                }
            }
        }

        /// <summary>
        /// Bytes per component for each supported format; every other format, including the MAX
        /// value from GetArrayFormat, throws.
        /// </summary>
        private static int GetFormatBytes(CUArrayFormat fmt)
        {
            switch (fmt)
            {
                case CUArrayFormat.CU_AD_FORMAT_FLOAT:
                    return 4;
                case CUArrayFormat.CU_AD_FORMAT_HALF:
                    return 2;
                case CUArrayFormat.CU_AD_FORMAT_SIGNED_INT8:
                    return 1;
                case CUArrayFormat.CU_AD_FORMAT_SIGNED_INT16:
                    return 2;
                case CUArrayFormat.CU_AD_FORMAT_SIGNED_INT32:
                    return 4;
                case CUArrayFormat.CU_AD_FORMAT_UNSIGNED_INT8:
                    return 1;
                case CUArrayFormat.CU_AD_FORMAT_UNSIGNED_INT16:
                    return 2;
                case CUArrayFormat.CU_AD_FORMAT_UNSIGNED_INT32:
                    return 4;
            }
            throw new NotSupportedException();
        }
    }
}
