/*
 * Pools CUDA surface arrays so that a freed array can be reused by a later request with the same
 * format and shape, instead of being allocated again. CreateArray first pops a pooled array with a
 * matching key and otherwise allocates a new one. FreeArray reads the array's descriptor back to
 * build its key and returns it to the pool, or destroys it if it alone exceeds the byte cap. A
 * counter stamps each returned array, and when the pooled bytes would pass the cap, the array with
 * the oldest stamp is destroyed first. Dispose destroys whatever is still pooled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GASS.CUDA.Types;
using GASS.CUDA;

namespace Quasar.Computations.CUDA
{
    sealed class CuTextureMemoryMgr : IDisposable
    {
        /// <summary>
        /// Driver wrapper used here to read descriptors and to destroy arrays; allocation goes
        /// through CuMgr.cuda instead.
        /// </summary>
        GASS.CUDA.CUDA cuda;
        public CuTextureMemoryMgr(GASS.CUDA.CUDA cuda)
        {
            this.cuda = cuda;
        }

        
        /// <summary>
        /// Maps the dimension count to an array shape. Case 1 flattens all three dims into one row
        /// of length dim1*dim2*dim3. Case 2 uses dim2 as width and dim1 as height. Cases 3 and 4
        /// use dim1 as depth, dim2 as height and dim3 as width, except that case 3 calls a
        /// channel-count overload when numChannels is not 1. Every array gets the Surface flag.
        /// </summary>
        private static CUarray AllocateArray(CUArrayFormat arrayFormat, int numdims, int dim1, int dim2, int dim3, int numChannels)
        {
            CUarray array;

            switch (numdims)
            {
                case 1:
                    array = CuMgr.cuda.CreateArray(arrayFormat, (uint)(dim1 * dim2 * dim3), 1, cudaCreateArrayFlags.Surface);
                    break;
                case 2:
                    array = CuMgr.cuda.CreateArray(arrayFormat, (uint)dim2, (uint)dim1, cudaCreateArrayFlags.Surface);
                    break;
                case 3:
                    if (numChannels == 1)
                    {
                        CUDAArray3DDescriptor descriptor = new CUDAArray3DDescriptor
                        {
                            Depth = (uint)dim1,
                            Height = (uint)dim2,
                            Width = (uint)dim3,
                            NumChannels = 1,
                            Format = arrayFormat,
                            Flags = (uint)cudaCreateArrayFlags.Surface
                        };
                        array = CuMgr.cuda.CreateArray(descriptor);
                    }
                    else
                    {
                        array = CuMgr.cuda.CreateArray(arrayFormat, (uint)numChannels, (uint)dim2, (uint)dim1, cudaCreateArrayFlags.Surface);
                    }
                    break;
                case 4:
                    CUDAArray3DDescriptor descriptor4D = new CUDAArray3DDescriptor
                    {
                        Depth = (uint)dim1,
                        Height = (uint)dim2,
                        Width = (uint)dim3,
                        NumChannels = (uint)numChannels,
                        Format = arrayFormat,
                        Flags = (uint)cudaCreateArrayFlags.Surface
                    };
                    array = CuMgr.cuda.CreateArray(descriptor4D);
                    break;
                default:
                    throw new NotSupportedException("Cannot allocate texture memory for matrices with dimension>4 !");
            }
            return array;
        }

        /// <summary>
        /// Increasing stamp given to each array as it enters the pool, so a lower value means the
        /// array has been pooled longer.
        /// </summary>
        private int time;
        /// <summary>
        /// Bytes currently held in the pool; arrays handed out by CreateArray are not counted.
        /// </summary>
        private long poolSize;
        /// <summary>
        /// Multiplication binds before the shift, so this is (64*1)&lt;&lt;20 = 67,108,864 bytes,
        /// or 64 MiB.
        /// </summary>
        const long maxPoolSize = 64 * 1L << 20;

        public struct ArrayPoolKey
        {
            public CUArrayFormat arrayFormat;
            public int numdims, dim1, dim2, dim3, numChannels;

            public ArrayPoolKey(CUArrayFormat arrayFormat, int numdims, int dim1, int dim2, int dim3, int numChannels)
            {
                this.arrayFormat = arrayFormat;
                this.numdims = numdims;
                this.dim1 = dim1;
                this.dim2 = dim2;
                this.dim3 = dim3;
                this.numChannels = numChannels;
            }

            public override bool Equals(object obj)
            {
                ArrayPoolKey v = (ArrayPoolKey)obj;
                return v.arrayFormat == this.arrayFormat && v.numdims == this.numdims && v.dim1 == this.dim1 && v.dim2 == this.dim2 && v.dim3 == this.dim3 && v.numChannels == this.numChannels;
            }

            /// <summary>
            /// XOR of the fields, so keys that differ only by swapped dimensions (for example 2D
            /// 256x512 and 512x256) hash alike and are told apart by Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)this.arrayFormat ^ this.numdims ^ this.dim1 ^ this.dim2 ^ this.dim3 ^ this.numChannels;
            }
        }
        /// <summary>
        /// One list per shape key; new entries are appended, so the last element is the most
        /// recently returned array.
        /// </summary>
        Dictionary<ArrayPoolKey, List<ArrayPoolValue>> arrayPool = new Dictionary<ArrayPoolKey, List<ArrayPoolValue>>();

        public struct ArrayPoolValue
        {
            public int timeAdded;
            public CUarray array;

            public ArrayPoolValue(CUarray array, int timeAdded)
            {
                this.array = array;
                this.timeAdded = timeAdded;
            }
        }

        /// <summary>
        /// Reuses the most recently pooled array with exactly this key (last in, first out) and
        /// removes its bytes from poolSize. A freshly allocated array adds nothing to poolSize
        /// until it is freed.
        /// </summary>
        public CUarray CreateArray(CUArrayFormat arrayFormat, int numdims, int dim1, int dim2, int dim3, int numChannels)
        {
            ArrayPoolKey key = new ArrayPoolKey(arrayFormat, numdims, dim1, dim2, dim3, numChannels);
            List<ArrayPoolValue> arrays;
            if (arrayPool.TryGetValue(key, out arrays) && arrays.Count > 0)
            {
                ArrayPoolValue arrayAndTime = arrays[arrays.Count - 1];
                arrays.RemoveAt(arrays.Count - 1);
                this.poolSize -= CalculateSize(key);
                return arrayAndTime.array;
            }
            return AllocateArray(arrayFormat, numdims, dim1, dim2, dim3, numChannels);
        }

        /// <summary>
        /// Element count times bytes per element; up to three dims the channel count is left out.
        /// Example: a 2D Float array read back as depth 1, height 512 and width 512 gives
        /// 1*512*512*4 = 1,048,576 bytes.
        /// </summary>
        static private long CalculateSize(ArrayPoolKey key)
        {
            if (key.numdims <= 3)
                return (long)key.dim1 * key.dim2 * key.dim3 * CuTextureMemoryMgr.GetFormatBytes(key.arrayFormat);
            else
                return (long)key.numChannels * key.dim1 * key.dim2 * key.dim3 * CuTextureMemoryMgr.GetFormatBytes(key.arrayFormat);
        }

        /// <summary>
        /// numDims is stored in the key so that it can match keys built by CreateArray, which
        /// include the caller's dimension count.
        /// </summary>
        public void FreeArray(CUarray array, int numDims)
        {
            ArrayPoolKey key = GetKeyFromArray(array, numDims);
            long byteSize = CalculateSize(key);

            // An array larger than the whole cap could never fit in the pool, so it is destroyed
            // instead of pooled.
            if (byteSize > maxPoolSize)
            {
                cuda.DestroyArray(array);
            }
            else
            {
                while ((poolSize + byteSize > maxPoolSize) && PoolReplacementStrategy()) ;

                // By this point the loop above has evicted the oldest arrays until this one fits
                // or the pool is empty. The pre-increment gives the first pooled array stamp 1.
                ArrayPoolValue arrayAndTime = new ArrayPoolValue(array, ++time);
                List<ArrayPoolValue> arrays;
                // A list is created the first time its key is freed and stays in the dictionary
                // even after it is emptied.
                if (!arrayPool.TryGetValue(key, out arrays))
                    arrayPool[key] = arrays = new List<ArrayPoolValue>();
                arrays.Add(arrayAndTime);

                poolSize += byteSize;
            }
        }

        private ArrayPoolKey GetKeyFromArray(CUarray array, int numDims)
        {
            CUDAArray3DDescriptor d = cuda.GetArray3DDescriptor(array);
            // 1D and 2D arrays report Depth 0, which is mapped to 1 so that CalculateSize does not
            // multiply by zero.
            ArrayPoolKey key = new ArrayPoolKey(d.Format, numDims, (int)(d.Depth == 0 ? 1 : d.Depth), (int)d.Height, (int)d.Width, (int)d.NumChannels);
            return key;
        }

        /// <summary>
        /// Scans every pooled array for the smallest timeAdded; on a tie the first one found wins,
        /// because equal stamps do not replace it. It destroys that array, subtracts its bytes and
        /// returns true. It returns false when every list is empty, which ends the eviction loop in
        /// FreeArray.
        /// </summary>
        private bool PoolReplacementStrategy()
        {
            List<ArrayPoolValue> oldestList = null;
            ArrayPoolKey oldestListKey = new ArrayPoolKey();
            int oldestListIndex = 0, oldestTime = 0;
            foreach (KeyValuePair<ArrayPoolKey, List<ArrayPoolValue>> list in arrayPool)
            {
                List<ArrayPoolValue> aList = list.Value;
                for (int i = 0; i < aList.Count; ++i)
                {
                    if (!(oldestList != null && aList[i].timeAdded >= oldestTime))
                    {
                        oldestTime = aList[i].timeAdded;
                        oldestList = aList;
                        oldestListIndex = i;
                        oldestListKey = list.Key;
                    }
                }
            }

            // There's such element
            if (oldestList != null)
            {
                ArrayPoolValue array = oldestList[oldestListIndex];
                cuda.DestroyArray(array.array);
                oldestList.RemoveAt(oldestListIndex);
                poolSize -= CalculateSize(oldestListKey);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Bytes per element for the supported formats; any other format throws, and so does any
        /// CalculateSize or FreeArray call that reaches it.
        /// </summary>
        static int GetFormatBytes(CUArrayFormat arrayFormat)
        {
            switch (arrayFormat)
            {
                case CUArrayFormat.Unsigned8:
                case CUArrayFormat.Signed8:
                    return 1;
                case CUArrayFormat.Unsigned16:
                case CUArrayFormat.Signed16:
                case CUArrayFormat.Halffloat:
                    return 2;
                case CUArrayFormat.Unsigned32:
                case CUArrayFormat.Signed32:
                case CUArrayFormat.Float:
                    return 4;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Destroys only the arrays still in the pool; arrays currently handed out by CreateArray
        /// are left to whoever holds them. The byte count and the time stamp are reset to zero.
        /// </summary>
        public void Dispose()
        {
            foreach (ArrayPoolValue v in arrayPool.Values.SelectMany(v => v))
            {
                cuda.DestroyArray(v.array);
            }
            arrayPool.Clear();
            poolSize = 0;
            time = 0;
        }
    }
}
